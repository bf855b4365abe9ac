/*
 * Runs queued actions one at a time in submission order, each on its own new thread. When idle,
 * Put starts the action at once; otherwise it appends it. Each finished action calls Next, which
 * starts the oldest pending one or marks the queue idle. Close discards pending work and makes
 * later Put calls do nothing, while an action already running still completes.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace Pandan.Utils
{
    public class Queues
    {
        public bool IsClosed { get { return queues == null; } }
        public bool IsWaiting { get; private set; }
        /// <summary>
        /// Null after Close; IsClosed depends on this.
        /// </summary>
        private List<Tuple<Action<object[]>, object[]>> queues;
        private object locker = new object();

        public Queues()
        {
            this.queues = new List<Tuple<Action<object[]>, object[]>>();
            this.IsWaiting = true;
        }

        public void Put(Action<object[]> action, object[] args)
        {
            Tuple<Action<object[]>, object[]> tuple = new Tuple<Action<object[]>, object[]>(action, args);
            lock (locker)
            {
                // Checked under the lock so two callers cannot both start an action while idle.
                if (IsWaiting)
                {
                    Start(tuple);
                    return;
                }
                if (!IsClosed) queues.Add(tuple);
            }
        }

        private void Start(Tuple<Action<object[]>, object[]> tuple)
        {
            IsWaiting = false;
            Run(tuple);
        }

        private void Next()
        {
            Tuple<Action<object[]>, object[]> tuple = null;
            lock (locker)
            {
                if (queues == null) return;
                if (queues.Count > 0)
                {
                    tuple = this.queues[0];
                    this.queues.RemoveAt(0);
                }
                if (tuple == null)
                {
                    // Setting IsWaiting only here, under the lock, lets the next Put start a fresh
                    // chain instead of queueing behind nothing.
                    IsWaiting = true;
                    return;
                }
            }
            Run(tuple);
        }

        private void Run(Tuple<Action<object[]>, object[]> tuple)
        {
            Runnable runnable = new Runnable(tuple, Next);
            new Thread(runnable.Run).Start();
        }

        public void Close()
        {
            lock (locker)
            {
                if (IsClosed) return;
                // With IsWaiting false and the list null, Put neither starts nor stores anything.
                IsWaiting = false;
                this.queues.Clear();
                this.queues = null;
            }
        }

        private class Runnable
        {
            private Action<object[]> action;
            private object[] args;
            private Action next;

            public Runnable(Tuple<Action<object[]>, object[]> tuple, Action next)
            {
                this.action = tuple.Item1;
                this.args = tuple.Item2;
                this.next = next;
            }

            public void Run()
            {
                try
                {
                    action(args);
                }
                catch {}
                next();
            }
        }
    }
}
