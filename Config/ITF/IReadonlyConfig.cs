namespace MovieMaker.Config.ITF
{
    /// <summary>
    /// Read-only access to the program's settings. The caller of the log library implements it and
    /// hands it to Log4NetImpl.
    /// </summary>
    public interface IReadonlyConfig
    {
        #region 读取配置

        /// <summary>
        /// 读取配置
        /// </summary>
        /// <typeparam name="T">配置模型，例如 AppConfig</typeparam>
        T Get<T>();
        #endregion

    }
}
