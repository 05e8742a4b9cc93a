/*
 * Tests for the logger and its queue. All Log4NetImpl tests share one logger, made once by a
 * collection fixture in a fresh temporary folder, and the fixture is also that logger's
 * IReadonlyConfig, so a test can change DevelopDebug while the logger runs. Entries are checked by
 * reading the severity files, polling until an expected text shows up, often a marker logged after
 * the entries under test. One test swaps log4net's repository selector so that a second logger can
 * be made, and puts it back afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using log4net.Core;
using log4net.Repository.Hierarchy;
using MovieMaker.Config.ITF;
using MovieMaker.Config.Model;
using MovieMaker.LogFactory.Impl.Log4Net;
using Xunit;

namespace MovieMaker.LogFactory.Tests
{
    /// <summary>
    /// log4net's repositories are per process, so the whole run shares one Log4NetImpl in one
    /// temporary folder. Its config hands out one AppConfig, whose switch a test may change.
    /// </summary>
    public class LoggerFixture : IReadonlyConfig, IDisposable
    {
        /// <summary>
        /// Get hands out this one object on every call, so a test's change to DevelopDebug is seen
        /// by later writes; null stands for a missing AppConfig.
        /// </summary>
        public readonly AppConfig AppConfig;
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each fixture writes into a folder
        /// of its own.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "logfactory-" + Guid.NewGuid().ToString("N"));
        public readonly Log4NetImpl Logger;

        public LoggerFixture() : this(new AppConfig())
        {
        }

        internal LoggerFixture(AppConfig appConfig)
        {
            AppConfig = appConfig;
            // AppConfig is assigned first, so any Get the logger makes while it is being built
            // already sees it.
            Logger = new Log4NetImpl(Folder, this);
        }

        public T Get<T>()
        {
            // A null AppConfig is returned as null for a reference T; a non-null AppConfig cast to
            // any other T throws InvalidCastException.
            return (T)(object)AppConfig;
        }

        /// <summary>
        /// Waits, at most 10 seconds, for the file of a severity to hold the given text.
        /// </summary>
        public void WaitFor(string severity, string text)
        {
            // 200 tries of 50 ms make the 10-second limit; on timeout it just returns, and the
            // caller's assertion then fails.
            for (int i = 0; i < 200 && !Read(severity).Contains(text); i++)
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Today's file of one severity, e.g. "InfoLog", or "" while it does not exist.
        /// </summary>
        public string Read(string severity)
        {
            // The layout is Folder/Severity/Severity_yyyy-MM-dd.log, using the local date.
            string path = Path.Combine(Folder, severity, $"{severity}_{DateTime.Now:yyyy-MM-dd}.log");
            if (!File.Exists(path))
            {
                return "";
            }
            // Sharing ReadWrite and Delete lets the file be read while the logger still has it
            // open for writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            // The logger is disposed first, so its files are finished with before the folder is
            // removed.
            Logger.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("logger")]
    public class LoggerCollection : ICollectionFixture<LoggerFixture> { }

    [Collection("logger")]
    public class Log4NetImplTests
    {
        /// <summary>
        /// The four severity files; each LogType must land in exactly one of them.
        /// </summary>
        private static readonly string[] Severities = { "InfoLog", "DebugLog", "ErrorLog", "WarnLog" };
        private readonly LoggerFixture _fixture;

        public Log4NetImplTests(LoggerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void EachTypeLandsFormattedInTheFileOfItsSeverityOnly()
        {
            string id = Guid.NewGuid().ToString("N");
            var expected = new[]
            {
                (LogType.UserOperation, "InfoLog"), (LogType.System, "DebugLog"), (LogType.DEBUG, "DebugLog"),
                (LogType.Error, "ErrorLog"), (LogType.Exception, "ErrorLog"), (LogType.Fatal, "ErrorLog"),
            };
            foreach (var (type, severity) in expected)
            {
                // Only the ErrorLog types get an exception, whose message carries the id so its
                // own line can be matched.
                _fixture.Logger.Log(type, $"{type} {id}", severity == "ErrorLog" ? new InvalidOperationException($"ex {type} {id}") : null);
            }
            // Fatal is logged last, so waiting for it relies on entries being written in the order
            // they were logged.
            _fixture.WaitFor("ErrorLog", $"ex {LogType.Fatal} {id}");

            // The line must show the id of the thread that called Log, here the test thread.
            string thread = Environment.CurrentManagedThreadId.ToString();
            foreach (var (type, severity) in expected)
            {
                string exception = severity == "ErrorLog" ? $@"\r?\nSystem\.InvalidOperationException: ex {type} {id}" : "";
                // The doubled braces become {4} and {3}, so a line reads [Type][yyyy-MM-dd
                // HH:mm:ss fff][thread] text, and for errors the exception follows on the next
                // line.
                Assert.Matches(new Regex($@"(?m)^\[{type}\]\[\d{{4}}-\d\d-\d\d \d\d:\d\d:\d\d \d{{3}}\]\[{thread}\] {type} {id}{exception}"), _fixture.Read(severity));
                foreach (string other in Severities.Where(s => s != severity))
                {
                    Assert.DoesNotContain($"{type} {id}", _fixture.Read(other));
                }
            }
        }

        [Fact]
        public void DevelopDebugIsWrittenOnlyWhileTheSwitchIsExactlyOn()
        {
            string id = Guid.NewGuid().ToString("N");
            // "on" and "" must both be dropped, since only the exact "ON" lets a DevelopDebug
            // entry through to WarnLog.
            foreach (string value in new[] { "on", "", "ON" })
            {
                _fixture.AppConfig.DevelopDebug = value;
                _fixture.Logger.Log(LogType.DevelopDebug, $"dev [{value}] {id}");
                // The switch is read when the entry is written, so wait for a marker behind it.
                _fixture.Logger.Log(LogType.DEBUG, $"marker [{value}] {id}");
                _fixture.WaitFor("DebugLog", $"marker [{value}] {id}");
            }

            string warn = _fixture.Read("WarnLog");
            Assert.Contains($"dev [ON] {id}", warn);
            Assert.DoesNotContain($"dev [on] {id}", warn);
            Assert.DoesNotContain($"dev [] {id}", warn);
        }

        [Fact]
        public void ASecondLoggerInOneProcessFailsToBeMade()
        {
            // The shared fixture's logger already exists in this process, so a second one must
            // throw LogException.
            Assert.Throws<LogException>(() => new Log4NetImpl(_fixture.Folder, _fixture));
        }

        [Fact]
        public void WithoutAnAppConfigDevelopDebugIsDroppedAndLaterEntriesAreStillWritten()
        {
            // Fresh repositories stand for a new process, so that one more logger can be made.
            IRepositorySelector shared = LoggerManager.RepositorySelector;
            LoggerManager.RepositorySelector = new DefaultRepositorySelector(typeof(Hierarchy));
            try
            {
                // A null AppConfig makes Get return null to the logger.
                using (var fresh = new LoggerFixture(null))
                {
                    fresh.Logger.Log(LogType.DevelopDebug, "dev");
                    fresh.Logger.Log(LogType.DEBUG, "marker");
                    fresh.WaitFor("DebugLog", "marker");
                    Assert.Contains("marker", fresh.Read("DebugLog"));
                    Assert.DoesNotContain("dev", fresh.Read("WarnLog"));
                }
            }
            finally
            {
                LoggerManager.RepositorySelector = shared;
            }
        }
    }

    public class NewestQueueTests
    {
        [Fact]
        public void StopDrainsTheQueueBeforeTheWorkerEnds()
        {
            var written = new ConcurrentQueue<int>();
            var queue = new NewestQueue<object>();
            // The 2 ms per item keeps most items still queued when Stop is called.
            queue.AddWorkEvent(item => { Thread.Sleep(2); written.Enqueue((int)item); });
            queue.Start();
            for (int i = 0; i < 200; i++)
            {
                queue.Push(i);
            }
            // The worker is a thread-pool task, which may start late while the pool is busy.
            SpinWait.SpinUntil(() => !written.IsEmpty, 10000);
            queue.Stop();

            // The last item may still be in the work action when Stop returns.
            SpinWait.SpinUntil(() => written.Count == 200, 5000);
            // All 200 items arrive in push order, none dropped by Stop.
            Assert.Equal(Enumerable.Range(0, 200), written);
        }
    }
}
