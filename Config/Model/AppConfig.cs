namespace MovieMaker.Config.Model
{
    /// <summary>
    /// The program's settings model.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// 开发人员调试开关。Only the exact value "ON" lets LogType.DevelopDebug entries be written.
        /// </summary>
        public string DevelopDebug { get; set; }
    }
}
