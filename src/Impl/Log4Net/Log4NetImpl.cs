/*
 * Sends log entries to rolling text files through log4net, writing them on a background task
 * instead of on the calling thread. The constructor first builds four level-filtered file
 * appenders on the root of the default log4net repository. It then starts a NewestQueue whose
 * worker calls WriteLog for each entry. Log only stamps the message with its category, time and
 * the caller's thread id and enqueues it; WriteLog later maps the category to a log4net level, and
 * that level picks the file. Dispose gives the queue a short time to drain and then stops the
 * worker.
 */
using MovieMaker.Config.Model;
using log4net.Appender;
using log4net.Core;
using log4net.Filter;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MovieMaker.Config.ITF;

namespace MovieMaker.LogFactory.Impl.Log4Net
{
    public class Log4NetImpl : ITF.ILog, IDisposable
    {
        #region 初始化
        /// <summary>
        /// Filled at the end of InitialLogger and read only by WriteLog for DevelopDebug entries; a
        /// null value keeps that output off.
        /// </summary>
        private AppConfig _appConfig = null;
        private string m_strLogPath = string.Empty;     //日志路径
        private NewestQueue<LogContext> _newestQueue;   // 多线程维护队列
        private IReadonlyConfig _readonlyConfig;

        /// <summary>
        /// Order matters: InitialLogger needs the path and config set, and the appenders must exist
        /// before the queue starts so the first entries dequeued have somewhere to go.
        /// </summary>
        public Log4NetImpl(string in_strLogPath, IReadonlyConfig readonlyConfig)
        {
            m_strLogPath = in_strLogPath;
            _readonlyConfig = readonlyConfig;
            InitialLogger();
            InitLogQueue();
        }

        private void InitLogQueue()
        {
            // The work action is set before Start because the worker drops any entry it dequeues
            // while no action is set.
            _newestQueue = new NewestQueue<LogContext>();
            // 添加工作
            _newestQueue.AddWorkEvent(WriteLog);
            // 启动多线程。
            _newestQueue.Start();
        }

        /// <summary>
        /// 初始化Log
        /// </summary>
        private void InitialLogger()
        {
            // Any setup exception is passed on, so the constructor fails before the queue starts.
            //设置布局
            PatternLayout patternLayout = new PatternLayout("%message%newline");
            //Debug
            #region Debug
            log4net.Repository.ILoggerRepository repository_debug = log4net.LogManager.CreateRepository("debug");
            // Each category gets its own appender under a subfolder of m_strLogPath; the four
            // blocks differ only in folder, size limit and level range.
            RollingFileAppender appender_debug = new RollingFileAppender();
            //设置名称
            appender_debug.Name = "DebugAppender";
            //设置布局
            appender_debug.Layout = patternLayout;
            //按照大小，日期... 重命名文件
            appender_debug.File = System.IO.Path.Combine(m_strLogPath, "DebugLog", "DebugLog_");//文件生成路径
            //设置编码格式
            appender_debug.Encoding = Encoding.UTF8;
            //按照大小添加文件名后缀
            appender_debug.MaximumFileSize = "5MB";//详细日志文件大小      
            // Composite rolling starts a new file when the date changes and also when the file
            // passes MaximumFileSize, keeping up to 5 size-numbered backups.
            appender_debug.MaxSizeRollBackups = 5;

            appender_debug.AppendToFile = true;
            // With StaticLogFileName false, the date pattern is appended to File, so the current
            // file is named like DebugLog_yyyy-MM-dd.log inside the DebugLog folder.
            appender_debug.StaticLogFileName = false;
            //文件名字="static+现做日期+.log"
            appender_debug.DatePattern = "yyyy-MM-dd'.log'";
            appender_debug.RollingStyle = RollingFileAppender.RollingMode.Composite;
            // MinimalLock opens the file only for each write, so other processes can read or move
            // it between writes, at the cost of an open and close per entry.
            appender_debug.LockingModel = new FileAppender.MinimalLock();

            //设置过滤器
            LevelRangeFilter levelFilter_debug = new LevelRangeFilter();
            //过滤范围 现在Debug这个等级
            levelFilter_debug.LevelMin = log4net.Core.Level.Debug;
            // Both ends are Debug, so this file gets only Debug events, which WriteLog emits for
            // System and DEBUG entries.
            levelFilter_debug.LevelMax = log4net.Core.Level.Debug;
            appender_debug.AddFilter(levelFilter_debug);
            // ActivateOptions applies the settings and opens the appender, so it has to come after
            // every property and filter assignment.
            appender_debug.ActivateOptions();
            #endregion

            //Error
            #region Error
            log4net.Repository.ILoggerRepository repository_error = log4net.LogManager.CreateRepository("error");
            RollingFileAppender appender_error = new RollingFileAppender();
            appender_error.Name = "ErrorAppender";
            appender_error.Layout = patternLayout;
            appender_error.File = System.IO.Path.Combine(m_strLogPath, "ErrorLog", "ErrorLog_");
            appender_error.Encoding = Encoding.UTF8;
            appender_error.MaximumFileSize = "1MB";
            appender_error.MaxSizeRollBackups = 5;
            appender_error.AppendToFile = true;
            appender_error.StaticLogFileName = false;
            //文件名字="static+现做日期+.log"
            appender_error.DatePattern = "yyyy-MM-dd'.log'";
            appender_error.RollingStyle = RollingFileAppender.RollingMode.Composite;
            appender_error.LockingModel = new FileAppender.MinimalLock();
            //设置过滤器
            LevelRangeFilter levelFilter_error = new LevelRangeFilter();
            //过滤范围 Error,....到Fatal
            levelFilter_error.LevelMin = log4net.Core.Level.Error;
            // This range sends Error, Exception and Fatal entries to the same ErrorLog files.
            levelFilter_error.LevelMax = log4net.Core.Level.Fatal;
            appender_error.AddFilter(levelFilter_error);
            appender_error.ActivateOptions();
            #endregion

            //输出到文件
            #region info
            log4net.Repository.ILoggerRepository repository_info = log4net.LogManager.CreateRepository("info");
            RollingFileAppender appender_info = new RollingFileAppender();
            //设置名称
            appender_info.Name = "InfoAppender";
            //设置布局
            appender_info.Layout = patternLayout;
            //按照大小，日期... 重命名文件
            appender_info.File = System.IO.Path.Combine(m_strLogPath, "InfoLog", "InfoLog_");//文件生成路径
            //设置编码格式
            appender_info.Encoding = Encoding.UTF8;
            //按照大小添加文件名后缀
            appender_info.MaximumFileSize = "1MB";//详细日志文件大小      
            appender_info.MaxSizeRollBackups = 5;

            appender_info.AppendToFile = true;
            appender_info.StaticLogFileName = false;
            //文件名字="static+现做日期+.log"
            appender_info.DatePattern = "yyyy-MM-dd'.log'";
            appender_info.RollingStyle = RollingFileAppender.RollingMode.Composite;
            appender_info.LockingModel = new FileAppender.MinimalLock();

            //设置过滤器
            LevelRangeFilter levelFilter_info = new LevelRangeFilter();
            //过滤范围 现在info这个等级
            levelFilter_info.LevelMin = log4net.Core.Level.Info;
            // Only Info events land here, which WriteLog emits for UserOperation entries.
            levelFilter_info.LevelMax = log4net.Core.Level.Info;
            appender_info.AddFilter(levelFilter_info);
            appender_info.ActivateOptions();
            #endregion

            //输出到文件
            #region warn
            log4net.Repository.ILoggerRepository repository_warn = log4net.LogManager.CreateRepository("Warn");
            RollingFileAppender appender_warn = new RollingFileAppender();
            //设置名称
            appender_warn.Name = "warnAppender";
            //设置布局
            appender_warn.Layout = patternLayout;
            //按照大小，日期... 重命名文件
            appender_warn.File = System.IO.Path.Combine(m_strLogPath, "WarnLog", "WarnLog_");//文件生成路径
            //设置编码格式
            appender_warn.Encoding = Encoding.UTF8;
            //按照大小添加文件名后缀
            appender_warn.MaximumFileSize = "1MB";//详细日志文件大小      
            appender_warn.MaxSizeRollBackups = 5;

            appender_warn.AppendToFile = true;
            appender_warn.StaticLogFileName = false;
            //文件名字="static+现做日期+.log"
            appender_warn.DatePattern = "yyyy-MM-dd'.log'";
            appender_warn.RollingStyle = RollingFileAppender.RollingMode.Composite;
            appender_warn.LockingModel = new FileAppender.MinimalLock();

            //设置过滤器
            LevelRangeFilter levelFilter_warn = new LevelRangeFilter();
            //过滤范围 Warn
            levelFilter_warn.LevelMin = log4net.Core.Level.Warn;
            // Only Warn events land here, and WriteLog emits Warn only for DevelopDebug entries
            // when the switch is on.
            levelFilter_warn.LevelMax = log4net.Core.Level.Warn;
            appender_warn.AddFilter(levelFilter_warn);
            appender_warn.ActivateOptions();
            #endregion

            //addAppender会添加文件输出的方法
            Hierarchy hierarchy = (Hierarchy)log4net.LogManager.GetRepository();
            // The appenders sit on the root of the default repository, so the logger named
            // "Logging" in WriteLog inherits all four. Each event is offered to every appender,
            // and the filters choose the single file. Root level All lets every event reach those
            // filters.
            hierarchy.Root.AddAppender(appender_debug);
            hierarchy.Root.AddAppender(appender_error);
            hierarchy.Root.AddAppender(appender_info);
            hierarchy.Root.AddAppender(appender_warn);
            hierarchy.Root.Level = log4net.Core.Level.All;
            hierarchy.Configured = true;
            _appConfig = _readonlyConfig.Get<AppConfig>();
        }

        /// <summary>
        /// System级别日志
        /// </summary>
        private log4net.ILog m_logSystem = log4net.LogManager.GetLogger(LogType.System.ToString());

        /// <summary>
        /// Debug级别日志
        /// </summary>
        private log4net.ILog m_logDebug = log4net.LogManager.GetLogger(LogType.DEBUG.ToString());

        /// <summary>
        /// Error级别日志
        /// </summary>
        private log4net.ILog m_logError = log4net.LogManager.GetLogger(LogType.Error.ToString());

        /// <summary>
        /// 用户操作级别
        /// </summary>
        private log4net.ILog m_logUserOperation = log4net.LogManager.GetLogger(LogType.UserOperation.ToString());

        /// <summary>
        /// Fatal级别日志
        /// </summary>
        private log4net.ILog m_logFatal = log4net.LogManager.GetLogger(LogType.Fatal.ToString());
        #endregion
        /// <summary>
        /// 将日志节点写入日志
        /// </summary>
        /// <param name="logContext"></param>
        private void WriteLog(LogContext logContext)
        {
            // Every category goes through this one logger; the level method called below, not the
            // logger name, decides which file gets the text.
            log4net.ILog log = log4net.LogManager.GetLogger("Logging");//日志级别

            // All enum members are handled, so only a value outside the enum falls through and
            // writes nothing.
            switch (logContext.LogType)
            {
                case LogType.UserOperation:
                    log.Info(logContext.LogContent);
                    break;
                case LogType.System:
                case LogType.DEBUG:
                    log.Debug(logContext.LogContent);
                    break;
                case LogType.Error:
                    // The exception may be null; the message already carries the prefix built in
                    // Log.
                    log.Error(logContext.LogContent, logContext.Exception);
                    break;
                case LogType.Exception:
                case LogType.Fatal:
                    // Exception and Fatal share the Fatal level, which the error appender's
                    // Error..Fatal range accepts.
                    log.Fatal(logContext.LogContent, logContext.Exception);
                    break;
                // 开发人员调试 信息，添加后的内容会输出到 日志文件
                case LogType.DevelopDebug:
                    // The switch must be exactly "ON", with case included. Any other value, or no
                    // AppConfig, drops the entry silently.
                    if (!string.IsNullOrEmpty(_appConfig?.DevelopDebug) && _appConfig.DevelopDebug == "ON")
                    {
                        log.Warn(logContext.LogContent, logContext.Exception);
                    }
                    break;
            }
        }

        #region 记录日志
        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="logType">日志类型</param>
        /// <param name="logContent">日志内容</param>
        public void Log(LogType logType, string logContent, Exception ex = null)
        {
            // The thread id is taken here because WriteLog runs on the queue's worker thread,
            // whose id would show instead of the caller's.
            var threadId = System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
            // Gives text like "[Error][yyyy-MM-dd HH:mm:ss fff][12] message". The time is taken at
            // the call, so queue delay does not shift it.
            LogContext logContext = new LogContext(logType,
                $"[{logType}][{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff")}][{threadId}] {logContent}",
                ex
                );
           
            // Returns at once. Entries pushed after Dispose stay in the queue and are not written,
            // since the worker has ended.
            _newestQueue.Push(logContext);
        }
        #endregion
        public void Dispose()
        {
            // Can block for about two seconds while Stop waits for the queue to drain.
            _newestQueue?.Stop();
        }
    }

    /// <summary>
    /// Work queue with one consumer: any thread may Push, and a single background task started by
    /// Start polls the queue and hands each item to the action set by AddWorkEvent.
    /// </summary>
    class NewestQueue<T>
    {
        private readonly ConcurrentQueue<T> _queue;
        private Task _workTask;
        // 任务终止标记
        CancellationTokenSource _cancellationTokenSource = null;
        private readonly int _sleepTime = 10;
        /// <param name="sleepTime">防止 work 过度占用 cpu 程序让出cpu时长，如果该值为 0，则找力度比较大</param>
        public NewestQueue(int sleepTime = 10)
        {
            _sleepTime = sleepTime;
            _queue = new ConcurrentQueue<T>();
        }

        private Action<T> _workAction = null;

        /// <summary>
        /// 添加工作内容
        /// </summary>
        /// <param name="workAction"></param>
        public void AddWorkEvent(Action<T> workAction)
        {
            // Assignment replaces any earlier action rather than adding a second one.
            _workAction = workAction;
        }

       

        public void Start()
        {
            // Stopping a running worker first makes the old DoWork loop exit at its next token
            // check instead of competing with the new one.
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested && _workTask != null && !_workTask.IsCompleted)
            {
                Stop();
            }
            _cancellationTokenSource = new CancellationTokenSource();
            _workTask = Task.Factory.StartNew(DoWork);
        }

        public void Stop()
        {
            int count = 0;
            // Waits up to 41 rounds of 50 ms, about 2 s, for the worker to empty the queue:
            // count++ <= 40 passes for count 0 through 40. Entries still queued after that are not
            // written, and Stop does not wait for an entry already dequeued to finish.
            while (_queue.Count > 0 && count++ <= 40)
            {
                System.Threading.Thread.Sleep(50);
            }
            // DoWork exits on either a null field or a cancelled token, so cancelling and clearing
            // both end the loop.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = null;
            _workTask = null;
        }


        public void Push(T item)
        {
            _queue.Enqueue(item);
        }


        private void DoWork()
        {
            CancellationTokenSource tokenSource;
            // The field is read once per pass, as Stop may clear it at any time.
            while ((tokenSource = _cancellationTokenSource) != null && !tokenSource.IsCancellationRequested)
            {
                // Each pass handles at most one item, and null items are dequeued and skipped.
                if (_queue.TryDequeue(out T result) && result != null)
                {
                    _workAction?.Invoke(result);
                }
                // Sleeping only when the queue is empty lets a backlog drain without pauses, while
                // an idle worker checks again every _sleepTime ms, 10 by default.
                if (_queue.Count <= 0)
                {
                    System.Threading.Thread.Sleep(_sleepTime);
                }

            }
        }
    }
}
