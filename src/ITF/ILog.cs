using System;

namespace MovieMaker.LogFactory.ITF
{
    /// <summary>
    /// Implementations may write asynchronously, so an entry can appear in the log after Log
    /// returns.
    /// </summary>
    public interface ILog
    {
        #region 记录日志

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="logType">日志类型</param>
        /// <param name="logContent">日志内容</param>
        void Log(LogType logType, string logContent, Exception ex = null);
        #endregion

    }
}
