namespace RenneVik.Enums
{
    /// <summary>
    /// 推送消息类型
    /// </summary>
    public enum PushMessageType
    {
        /// <summary>
        /// 通知消息
        /// </summary>
        Notification,

        /// <summary>
        /// 数据消息（透传）
        /// </summary>
        Data,

        /// <summary>
        /// 静默推送
        /// </summary>
        Silent
    }
}
