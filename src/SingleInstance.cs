using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace BatchPrintCN
{
    /// <summary>
    /// 单实例：按 exe 全路径派生的命名 Mutex 占位，命名事件把「第二枚启动」的信号交给第一枚。
    /// 名字不带 Global\ 前缀（只在当前会话内互斥），不同目录的副本互不阻塞。
    /// </summary>
    public static class SingleInstance
    {
        private static Mutex _mutex;
        private static string _exe;
        private static EventWaitHandle _event;
        private static RegisteredWaitHandle _wait;

        /// <summary>当前 exe 的绝对路径（取不到为 null）。</summary>
        public static string CurrentExePath => AutoStart.CurrentExePath();

        /// <summary>占位 Mutex 的名字。</summary>
        public static string MutexNameFor(string exe) => "PrintPile.Instance." + KeyOf(exe);

        /// <summary>「请到前台来」事件的名字。</summary>
        public static string EventNameFor(string exe) => "PrintPile.Activate." + KeyOf(exe);

        /// <summary>
        /// Hash of the full path, upper-cased, so C:\A\x.exe and c:\a\X.EXE give the same name.
        /// </summary>
        private static string KeyOf(string exe)
        {
            string full = string.IsNullOrEmpty(exe) ? "" : Path.GetFullPath(exe);
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(full.ToUpperInvariant()));
            return Convert.ToHexString(h, 0, 16);
        }

        /// <summary>
        /// 抢占位：成功 true；已有人持有（含本进程自己再抢一次）false。
        /// </summary>
        public static bool TryAcquire(string exe)
        {
            // createdNew is false whenever any handle to the name is open, including this
            // process's own earlier one.
            var m = new Mutex(true, MutexNameFor(exe), out bool createdNew);
            if (!createdNew) { m.Dispose(); return false; }
            _mutex = m;
            _exe = exe;
            return true;
        }

        /// <summary>通知持有者把主窗口带回前台。返回 false = 没有人在等信号。</summary>
        public static bool NotifyExisting(string exe)
        {
            try
            {
                if (!EventWaitHandle.TryOpenExisting(EventNameFor(exe), out EventWaitHandle ev)) return false;
                using (ev) ev.Set();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 持有者登记回调：后台等待事件，收到信号后在调用方（UI）线程的 Dispatcher 上执行。
        /// </summary>
        public static void Watch(Action onSignal)
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            StopWatch();
            _event = new EventWaitHandle(false, EventResetMode.AutoReset, EventNameFor(_exe));
            // The wait runs on a thread-pool wait thread and re-arms itself after every signal.
            _wait = ThreadPool.RegisterWaitForSingleObject(_event,
                (state, timedOut) => dispatcher.BeginInvoke(onSignal), null, Timeout.Infinite, false);
        }

        /// <summary>放掉占位与事件（本进程之后的启动可再抢）。</summary>
        public static void Release()
        {
            StopWatch();
            if (_mutex != null)
            {
                // ReleaseMutex throws off the owning thread; disposing still closes the handle.
                try { _mutex.ReleaseMutex(); } catch { }
                _mutex.Dispose();
                _mutex = null;
            }
        }

        private static void StopWatch()
        {
            if (_wait != null) { _wait.Unregister(null); _wait = null; }
            if (_event != null) { _event.Dispose(); _event = null; }
        }

        /// <summary>
        /// --instance-probe：只回答「有没有别的实例持锁」，不开界面不写日志。
        /// 0 = 没有（本探针抢到后立即放掉），3 = 已有实例，1 = 探针自身出错。
        /// </summary>
        public static int RunProbe()
        {
            try
            {
                if (!TryAcquire(CurrentExePath)) return 3;
                Release();
                return 0;
            }
            catch { return 1; }
        }
    }
}
