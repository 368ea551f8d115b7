using System;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Physics
{
    internal static class AgxRuntime
    {
        private static Thread _thread;
        private static agx.Thread _mainAgxThread;

        /// <summary>
        /// Must run before any other agx call. It returns only after the dedicated thread has
        /// registered itself with agx.
        /// </summary>
        internal static void Initialize()
        {
            SetAgxPaths();

            agx.agxSWIG.init();

            agx.agxSWIG.setNumThreads(4); // This should work well on all cpu's
            // Entities are created from the calling thread while stepping runs on the dedicated
            // thread.
            agx.agxSWIG.setEntityCreationThreadSafe(true);

            // Registers the calling thread as well, so it can keep making agx calls outside the
            // work queue.
            _mainAgxThread = agx.Thread.registerAsAgxThread();

            // start a background thread that is exclusively dedicated to computation related to agx
            _thread = new Thread(ThreadMain);
            // A background thread, so a missed Shutdown does not keep the process alive.
            _thread.IsBackground = true;
            _thread.Start();

            // Use the thread to initialize AGX, by pushing a bit of work to it and waiting for it to complete.
            PushThreadWorkAsTask(() =>
            {
            }).Wait();
        }

        /// <summary>
        /// After this, PushThreadWork throws, because the queue no longer accepts items.
        /// </summary>
        internal static void Shutdown()
        {
            _workQueue.Add(null); // Sending a null message stops the thread.
            _workQueue.CompleteAdding();
            _thread.Join();
            agx.agxSWIG.shutdown(); // this needs to run on the same thread that was used to init agx
        }

        private static void ThreadMain()
        {
            agx.Thread.registerAsAgxThread();
            agx.Thread.makeCurrentThreadMainThread();
            // We are using a background thread with a blocking dequeue.
            foreach (Action work in _workQueue.GetConsumingEnumerable())
            {
                // Work items run one at a time, in the order they were queued. The null sentinel
                // ends the loop before any later item runs.
                if (work == null) return;
                if (_workQueue.IsAddingCompleted) return;
                work();
            }
            agx.Thread.unregisterAsAgxThread();
        }

        private static void SetAgxPaths()
        {
            // Implementation: Add the paths we need, and remove any previously added path we added.
            var agxPath = Path.Combine(ApiConfiguration.BinDirectory, "agx");
            var agxCfgPath = Path.Combine(agxPath, "cfg");
            var agxPluginsPath = Path.Combine(agxPath, "plugins");

            // Each path list is cleared before adding, so calling this again does not pile up
            // entries.
            agxIO.Environment.instance().getFilePath(agxIO.Environment.Type.RESOURCE_PATH).clear();
            agxIO.Environment.instance().getFilePath(agxIO.Environment.Type.RESOURCE_PATH).pushbackPath(agxCfgPath);
            agxIO.Environment.instance().getFilePath(agxIO.Environment.Type.RUNTIME_PATH).clear();
            agxIO.Environment.instance().getFilePath(agxIO.Environment.Type.RUNTIME_PATH).pushbackPath(agxPluginsPath);

            agxIO.Environment.instance().getFilePath(agxIO.Environment.Type.RESOURCE_PATH).pushbackPath(agxCfgPath);
        }

        // Methods to push arbitrary AGX API calls to the AGX thread
        private static BlockingCollection<Action> _workQueue = new BlockingCollection<Action>();

        private static void PushThreadWork(Action a)
        {
            _workQueue.Add(a);
        }

        /// <summary>
        /// Exceptions from the action go into the returned task, so none escapes onto the dedicated
        /// thread. Callers must observe the task to see them.
        /// </summary>
        public static Task PushThreadWorkAsTask(Action a)
        {
            var tcs = new TaskCompletionSource<object>();
            PushThreadWork(() =>
            {
                try
                {
                    a();
                    tcs.SetResult(null);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }
    }
}
