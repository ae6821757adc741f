/*
 * Keeps a per-async-flow stack of scope names and stamps it onto every Serilog event as a
 * "LogStack" property. Creating a LogScope pushes a name onto an AsyncLocal immutable stack
 * through LogStackEnricher and registers that enricher with LogContext. Disposing it unregisters
 * the enricher and pops the stack. Enrichment reads the stack current at logging time, and
 * ImmutableStackPropertyValue renders it outermost first, as "outer: inner: ". Since Pop removes
 * whatever is on top, scopes must be disposed in reverse order of creation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Serilog;
using Serilog.Context;
using Serilog.Core;
using Serilog.Events;

namespace ZenveVia.Common.Tools.Logging
{
    public sealed class LogScope : IDisposable
    {
        private readonly IDisposable _logContext;
        private readonly LogStackEnricher _logStackEnricher;
        private readonly bool _logEnterLeave;

        public static LogScope Push(string context)
        {
            return new LogScope(context, false);
        }

        public static LogScope Push(string context, bool logEnterLeave)
        {
            return new LogScope(context, logEnterLeave);
        }

        /// <summary>
        /// CallerMemberName fills context with the calling method's name when none is given. A
        /// single string argument binds to the first Push overload instead.
        /// </summary>
        public static LogScope Push(bool logEnterLeave = false, [CallerMemberName] string context = "")
        {
            return new LogScope(context, logEnterLeave);
        }

        private LogScope(string context, bool logEnterLeave)
        {
            _logStackEnricher = new LogStackEnricher(context);
            _logContext = LogContext.Push(_logStackEnricher);
            _logEnterLeave = logEnterLeave;

            // "enter" is logged after the push and "leave" before the pop, so both messages carry
            // this scope in their LogStack.
            if (_logEnterLeave)
            {
                Log.Debug("enter");
            }
        }

        public void Dispose()
        {
            if (_logEnterLeave)
            {
                Log.Debug("leave");
            }
            _logContext.Dispose();
            _logStackEnricher.Dispose();
        }
    }

    public sealed class LogStackEnricher : ILogEventEnricher, IDisposable
    {
        /// <summary>
        /// AsyncLocal gives each async flow its own value. Child tasks start with the parent's
        /// stack, and their pushes and pops do not change what the parent sees.
        /// </summary>
        private static readonly AsyncLocal<OurImmutableStack<string>> AsyncLocalStackStorage = new AsyncLocal<OurImmutableStack<string>>();

        private static OurImmutableStack<string> AsyncLocalStack
        {
            // A flow that has never pushed sees null, which is read as Empty.
            get => AsyncLocalStackStorage.Value != null ? AsyncLocalStackStorage.Value : OurImmutableStack<string>.Empty;
            set => AsyncLocalStackStorage.Value = value;
        }

        public LogStackEnricher(string context)
        {
            try
            {
                AsyncLocalStack = AsyncLocalStack.Push(context);
            }
            catch (Exception e)
            {
                Log.Verbose(e, "Exception while creating log scope");
            }
        }

        public void Dispose()
        {
            try
            {
                AsyncLocalStack = AsyncLocalStack.Pop();
            }
            catch (Exception e)
            {
                Log.Verbose(e, "Exception while disposing log scope");
            }
        }

        /// <summary>
        /// AddOrUpdateProperty overwrites, so when scopes are nested every registered enricher
        /// writes the same current stack.
        /// </summary>
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            try
            {
                logEvent.AddOrUpdateProperty(new LogEventProperty("LogStack", new ImmutableStackPropertyValue(AsyncLocalStack)));
            }
            catch (Exception e)
            {
                Log.Verbose(e, "Exception while adding log scope to log");
            }
        }
    }

    internal sealed class ImmutableStackPropertyValue : LogEventPropertyValue
    {
        private readonly OurImmutableStack<string> _stack;

        public ImmutableStackPropertyValue(OurImmutableStack<string> stack)
        {
            _stack = stack;
        }

        /// <summary>
        /// The format and provider arguments are ignored. Each item is followed by ": ".
        /// </summary>
        public override void Render(TextWriter output, string format = null, IFormatProvider formatProvider = null)
        {
            if (output == null) { throw new ArgumentNullException(nameof(output)); }

            _stack.ForEach(item => {
                output.Write(item);
                output.Write(": ");
            });
        }
    }

    /// <summary>
    /// A singly linked, immutable stack. Push and Pop return other nodes and never change an
    /// existing one, so a stack captured by an event stays as it was. Count is the depth.
    /// </summary>
    internal class OurImmutableStack<T> : IEnumerable<T>
    {
        public static readonly OurImmutableStack<T> Empty = new OurImmutableStack<T>();

        protected class OurImmutableLinkedListEnumerator : IEnumerator<T>
        {
            private readonly OurImmutableStack<T> _original;
            private OurImmutableStack<T> _immutableStack;

            public OurImmutableLinkedListEnumerator(OurImmutableStack<T> immutableStack)
            {
                _original = immutableStack;
                _immutableStack = null;
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// The first call moves onto the original stack and later calls follow _tail.
            /// Enumeration therefore yields the newest item first, the reverse of ForEach.
            /// </summary>
            public bool MoveNext()
            {
                if (_immutableStack == null)
                {
                    _immutableStack = _original;
                    return !_immutableStack.IsEmpty;
                }
                else if (_immutableStack.IsEmpty) { return false; }

                _immutableStack = _immutableStack._tail;
                return !_immutableStack.IsEmpty;
            }

            public void Reset()
            {
                _immutableStack = null;
            }

            public T Current
            {
                get
                {
                    // Before the first MoveNext, or once the walk reaches the empty stack, reading
                    // Current throws.
                    if (_immutableStack?.IsEmpty != false) { throw new InvalidOperationException(); }
                    return _immutableStack._head;
                }
            }

            object IEnumerator.Current => Current;
        }

        private const int WalkRecursionLimit = 64;

        public int Count { get; }

        public bool IsEmpty => Count == 0;

        private readonly T _head;
        private readonly OurImmutableStack<T> _tail;

        private OurImmutableStack()
        {
            _head = default(T);
            // The empty stack is its own tail, so Pop on Empty returns Empty instead of failing.
            _tail = this;
            Count = 0;
        }

        private OurImmutableStack(T head, OurImmutableStack<T> tail)
        {
            _head = head;
            _tail = tail;
            Count = tail.Count + 1;
        }

        public OurImmutableStack<T> Push(T item)
        {
            return new OurImmutableStack<T>(item, this);
        }

        public OurImmutableStack<T> Pop()
        {
            return _tail;
        }

        /// <summary>
        /// Visits items oldest first. Recursion goes down to the bottom before acting, and it is
        /// used only up to WalkRecursionLimit levels. Deeper stacks use Reverse, which keeps the
        /// call stack shallow.
        /// </summary>
        public void ForEach(Action<T> action)
        {
            void WalkRecursive(Action<T> e, OurImmutableStack<T> stack)
            {
                if (stack.IsEmpty) { return; }
                WalkRecursive(e, stack._tail);
                e(stack._head);
            }

            if (Count <= WalkRecursionLimit)
            {
                WalkRecursive(action, this);
            }
            else
            {
                foreach (var item in Reverse()) { action(item); }
            }
        }

        public T[] Reverse()
        {
            T[] reversed = new T[Count];
            var node = this;
            // The array is filled from the end, so the top lands last. For example, pushing A, B,
            // C gives [A, B, C].
            for (int i = Count - 1; i >= 0; i--)
            {
                reversed[i] = node._head;
                node = node._tail;
            }

            return reversed;
        }

        public IEnumerator<T> GetEnumerator() => new OurImmutableLinkedListEnumerator(this);

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
