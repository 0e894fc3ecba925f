namespace SydaFen.Services.Account
{
    /// <summary>
    /// cloud-sync-strong-membership-design.md §6.3：入场码倒计时子状态。
    /// 由 <see cref="AccountService.ComputeAdminCodeRemaining"/> 计算，
    /// 供 UI（b3e）选择倒计时文案 / 红橙蓝色 / 墙纸暗幕 opacity。
    /// </summary>
    public enum AdminCodeRemainingKind
    {
        /// <summary>
        /// Values are explicit, so they stay stable however the members are reordered. None (0) is
        /// the default when nothing has been computed.
        /// </summary>
        None = 0,
        Active = 1,
        ExpiringSoon = 2,
        Expired = 3,
        Suspended = 4,
        ReservedLock = 5,
    }
}
