namespace Plugin.App.Models.SailPlay
{
    /// <summary>
    /// Привелегии гостя
    /// </summary>
    public class UserPrivilegeItem
    {
        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Постфикс
        /// </summary>
        public string CountPostfix { get; set; }
        /// <summary>
        /// Счетчик
        /// </summary>
        public int Count { get; set; }
    }
}
