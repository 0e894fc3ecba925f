/*
 * Detected client version line, with Unknown when neither named major line is identified.
 */
namespace SydaFen.Services.Maintenance;

public enum WeChatVersion
{
    Unknown,
    WeChat3x,
    WeChat4x
}
