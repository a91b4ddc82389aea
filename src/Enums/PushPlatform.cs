namespace RenneVik.Enums
{
    /// <summary>
    /// 推送平台
    /// </summary>
    public enum PushPlatform
    {
        /// <summary>
        /// 华为推送
        /// </summary>
        Huawei
    }
}
