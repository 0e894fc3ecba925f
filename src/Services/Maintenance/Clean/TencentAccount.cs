namespace SydaFen.Services.Maintenance.Clean;

/// <summary>
/// One detected chat-client account: the client label TencentRuleBuilder switches on
/// ("微信 3.x", "微信 4.x", "QQNT", "QQ"), the account folder name and its full data folder.
/// </summary>
public sealed record TencentAccount(string App, string AccountId, string AccountDir)
{
    public override string ToString() => App + " · " + AccountId;
}
