/*
 * Defines the log categories and the entry object that Log4NetImpl.Log builds and its queue worker
 * reads to choose a level and file.
 */
using System;

namespace MovieMaker.LogFactory
{
    public enum LogType
    {
        System = 0,
        DEBUG = 1,
        UserOperation = 2,
        Error = 3,
        Exception = 4,
        Fatal = 5,
        // 开发人员调试 信息，添加后的内容会输出到 日志文件
        DevelopDebug = 6,
    }
    public class LogContext
    {
        
        /// <summary>
        /// 日志类别
        /// </summary>
        public LogType LogType { get; set; }

        /// <summary>
        /// 日志内容
        /// </summary>
        public string LogContent { get; set; }

        /// <summary>
        /// 异常对象
        /// </summary>
        public Exception Exception { get; set; }

        

        /// <summary>
        /// Leaves LogContent and Exception null and LogType at System, its zero value.
        /// </summary>
        public LogContext() { }

        /// <summary>
        /// Chains to the three-argument constructor with a null exception.
        /// </summary>
        public LogContext(LogType logType, string logContent):this(logType,logContent,null)
        {
        }

        public LogContext(LogType logType, string logContent, Exception exception)
        {
            LogType = logType;
            LogContent = logContent;
            Exception = exception;
        }

    }
}
