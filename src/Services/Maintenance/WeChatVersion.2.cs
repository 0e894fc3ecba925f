/*
 * Three version states, with Unknown as the zero default value.
 */
namespace SydaFen.Services.Maintenance
{
    public enum WeChatVersion
    {
        Unknown,
        WeChat3x,
        WeChat4x
    }
}
