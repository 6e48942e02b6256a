/*
 * Tests for the general extension helpers: unhandled-exception logging, bounded parallel
 * ForEachAsync, byte-array comparison, string compression, async-void detection, dictionary
 * get-or-add, flag-enum operations, event invocation, exception inspection and SystemPath. Some
 * tests create real files and folders under the system temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Utilities.Common.Extensions;
using Xunit;

namespace Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void UnhandledExceptionIsLoggedIntoTheFolderThenTheCallbackRuns()
        {
            // The logs folder sits under a new random folder, and nothing in the test creates it.
            // The single-file assert therefore also shows that the logging code makes the folder,
            // and the final delete removes the random parent.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "logs");
            // Starts as this, so a null after the handler runs can only come from the callback
            // receiving the null sender.
            object? callbackSender = this;
            AppDomain.CurrentDomain.LogUnhandledException(folder, (sender, _) => callbackSender = sender);

            Exception exception;
            try
            {
                throw new InvalidOperationException("outer failure", new ArgumentException("inner failure"));
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            // Raising the real event would end the test host, so the handler that LogUnhandledException registered is called directly,
            // with the null sender that .NET raises the event with.
            typeof(AppDomainExtensions).GetMethod("CurrentDomain_UnhandledException", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object?[] { null, new UnhandledExceptionEventArgs(exception, false) });

            // Exactly one file is written for the one exception.
            string log = Assert.Single(Directory.GetFiles(folder));
            // The file name is six two-digit groups joined by dashes, followed by
            // "-critical_domain_exception.log".
            Assert.Matches(@"^\d{2}(-\d{2}){5}-critical_domain_exception\.log$", Path.GetFileName(log));
            string text = File.ReadAllText(log);
            // Both the outer and the inner message are written, so inner exceptions are followed.
            Assert.Contains("outer failure", text);
            Assert.Contains("inner failure", text);
            // This method's name can only appear through the exception's stack trace, which shows
            // the trace is logged too.
            Assert.Contains(nameof(UnhandledExceptionIsLoggedIntoTheFolderThenTheCallbackRuns), text);
            Assert.Null(callbackSender);
            Directory.Delete(Path.GetDirectoryName(folder)!, true);
        }

        [Fact]
        public async Task ForEachAsyncHandlesEveryItemAtMostDopAtOnce()
        {
            // running counts the bodies in flight, and most keeps the highest count seen.
            int running = 0, most = 0;
            var handled = new System.Collections.Concurrent.ConcurrentBag<int>();

            // The WaitAsync bound makes a hang fail after ten seconds instead of stalling the test
            // run.
            await Enumerable.Range(0, 20).ForEachAsync(3, async item =>
            {
                int now = Interlocked.Increment(ref running);
                InterlockedMax(ref most, now);
                await Task.Delay(5);
                handled.Add(item);
                Interlocked.Decrement(ref running);
            }).WaitAsync(TimeSpan.FromSeconds(10));

            // The sorted bag must equal 0 to 19, so every item was handled exactly once.
            Assert.Equal(Enumerable.Range(0, 20), handled.OrderBy(x => x));
            // The peak must stay within the degree of parallelism, 3.
            Assert.InRange(most, 1, 3);
        }

        /// <summary>
        /// Raises target to value without a lock. The loop stops once target already holds value or
        /// more, and retries when another thread changed target between the read and the exchange.
        /// For example, target 2 with value 3 reads 2, swaps in 3 and exits.
        /// </summary>
        private static void InterlockedMax(ref int target, int value)
        {
            int seen;
            while (value > (seen = target) && Interlocked.CompareExchange(ref target, value, seen) != seen)
            {
            }
        }

        [Fact]
        public void UnsafeEqualsComparesEveryByteLengthAndNulls()
        {
            // Every byte differs from the others. Each position is flipped in turn below, so a
            // difference anywhere, the last byte included, must be found.
            byte[] bytes = Enumerable.Range(1, 15).Select(x => (byte)x).ToArray();

            Assert.True(bytes.UnsafeEquals(bytes));
            // A copy with the same contents counts as equal, not only the same reference.
            Assert.True(bytes.UnsafeEquals(bytes.ToArray()));
            for (int i = 0; i < bytes.Length; i++)
            {
                byte[] other = bytes.ToArray();
                other[i] ^= 0xFF;
                Assert.False(bytes.UnsafeEquals(other), $"byte {i}");
            }
            // A shorter array with the same leading bytes is unequal.
            Assert.False(bytes.UnsafeEquals(bytes.Take(14).ToArray()));
            // A null on either side gives false; two nulls give true.
            Assert.False(bytes.UnsafeEquals(null!));
            Assert.False(((byte[])null!).UnsafeEquals(bytes));
            Assert.True(((byte[])null!).UnsafeEquals(null!));
        }

        [Fact]
        public void ZipAndUnzipRoundTripUtf8Text()
        {
            // Cyrillic letters, an emoji and an accented letter check that multi-byte UTF-8
            // characters survive the round trip. The 500 repeats give the compressor enough
            // repetition to shrink the result.
            string text = string.Concat(Enumerable.Repeat("Привет, мир! 😀 héllo abc", 500));

            Assert.Equal(text, text.Zip().Unzip());
            Assert.True(text.Zip().Length < text.Length);
        }

        /// <summary>
        /// An async void method that fits EventHandler, checked against an async Task method and a
        /// plain lambda below.
        /// </summary>
        private static async void AsyncVoidHandler(object? sender, EventArgs e) => await Task.Yield();

        private static async Task AsyncTaskHandler() => await Task.Yield();

        [Fact]
        public void IsAsyncVoidHandlerTellsAsyncVoidFromOthers()
        {
            Assert.True(((EventHandler)AsyncVoidHandler).IsAsyncVoidHandler());
            Assert.False(((Func<Task>)AsyncTaskHandler).IsAsyncVoidHandler());
            Assert.False(((Action)(() => { })).IsAsyncVoidHandler());
        }

        [Fact]
        public async Task DictionaryFactoriesRunOnlyWhenTheKeyIsMissing()
        {
            // calls counts factory runs, and each factory returns the new count. A repeated key
            // that returns the old value therefore shows the factory was skipped.
            int calls = 0;
            var values = new Dictionary<string, int>();
            // Tracing the calls: "a" runs the factory once (calls 1), and the second call finds
            // "a" and returns 1. "b" then makes calls 2 the same way.
            Assert.Equal(1, values.GetOrAdd("a", _ => ++calls));
            Assert.Equal(1, values.GetOrAdd("a", _ => ++calls));
            Assert.Equal(2, await values.GetOrAddAsync("b", _ => Task.FromResult(++calls)));
            Assert.Equal(2, await values.GetOrAddAsync("b", _ => Task.FromResult(++calls)));

            var lists = new Dictionary<string, List<int>>();
            // The factory builds the list only when the key is missing; for an existing key, the
            // item is added to the stored list. That gives [1, 2] and [3, 4] with two more factory
            // runs, four in all.
            lists.AddOrUpdate("a", 1, item => { calls++; return new List<int> { item }; });
            lists.AddOrUpdate("a", 2, item => { calls++; return new List<int> { item }; });
            await lists.AddOrUpdateAsync("b", 3, item => { calls++; return Task.FromResult(new List<int> { item }); });
            await lists.AddOrUpdateAsync("b", 4, item => { calls++; return Task.FromResult(new List<int> { item }); });

            Assert.Equal(4, calls);
            Assert.Equal(new[] { 1, 2 }, lists["a"]);
            Assert.Equal(new[] { 3, 4 }, lists["b"]);
        }

        [Flags]
        private enum Rights
        {
            None = 0,
            Read = 1,
            Write = 2,
        }

        /// <summary>
        /// An enum whose underlying type is byte. Add and Remove reject it with ArgumentException,
        /// while Has and Is return false.
        /// </summary>
        private enum Small : byte
        {
            One = 1,
        }

        [Fact]
        public void FlagEnumsAddRemoveAndTestFlags()
        {
            Rights rights = Rights.Read.Add(Rights.Write);

            Assert.Equal(Rights.Read | Rights.Write, rights);
            Assert.True(rights.Has(Rights.Write));
            Assert.Equal(Rights.Read, rights.Remove(Rights.Write));
            Assert.False(Rights.Read.Has(Rights.Write));
            // Is means the whole value equals the flag: Read|Write fails Is(Read), though it Has
            // Write.
            Assert.True(Rights.Read.Is(Rights.Read));
            Assert.False(rights.Is(Rights.Read));

            Assert.Throws<ArgumentException>(() => Small.One.Add(Small.One));
            Assert.Throws<ArgumentException>(() => Small.One.Remove(Small.One));
            Assert.False(Small.One.Has(Small.One));
            Assert.False(Small.One.Is(Small.One));
        }

        [Fact]
        public void HandlersReceiveTheTypedArgument()
        {
            var received = new List<object?>();
            // One handler for each shape: plain EventHandler, EventArgs<T>, ReadOnlyEventArgs<T>,
            // and an argument type that is passed through as given.
            EventHandler plain = (sender, args) => received.Add(args);
            EventHandler<EventArgs<int>> typed = (sender, args) => received.Add(args.Value);
            EventHandler<ReadOnlyEventArgs<string>> readOnly = (sender, args) => received.Add(args.Value);
            EventHandler<UnhandledExceptionEventArgs> custom = (sender, args) => received.Add(args.ExceptionObject);

            // The plain overload passes EventArgs.Empty. The value overloads wrap the value in the
            // handler's argument type, as CreateArgs also does.
            plain.SafeInvoke(this);
            typed.SafeInvoke(this, 1);
            typed.SafeInvoke(this, typed.CreateArgs(2));
            readOnly.SafeInvoke(this, "three");
            readOnly.SafeInvoke(this, readOnly.CreateArgs("four"));
            custom.SafeInvoke(this, new UnhandledExceptionEventArgs("five", false));

            Assert.Equal(new object?[] { EventArgs.Empty, 1, 2, "three", "four", "five" }, received);

            ((EventHandler?)null).SafeInvoke(this);
            ((EventHandler<EventArgs<int>>?)null).SafeInvoke(this, 1);
            ((EventHandler<ReadOnlyEventArgs<int>>?)null).SafeInvoke(this, 1);
            ((EventHandler<EventArgs>?)null).SafeInvoke(this, EventArgs.Empty);
        }

        [Fact]
        public async Task TryOrDefaultReturnsTheResultOrTheDefaultAndReportsTheError()
        {
            var errors = new List<Exception>();
            // A local function that always throws.
            static int Fail() => throw new InvalidOperationException();

            // TryOrDefault returns the function's result, or the given default when the function
            // throws, and passes the exception to the optional callback.
            Assert.Equal(1, ExceptionExtensions.TryOrDefault(() => 1, 0, errors.Add));
            Assert.Equal(-1, ExceptionExtensions.TryOrDefault(Fail, -1, errors.Add));
            // The task overload awaits the task, so a faulted task also yields the default and
            // reports its exception.
            Assert.Equal(2, await ExceptionExtensions.TryOrDefault(() => Task.FromResult(2), 0, errors.Add));
            Assert.Equal(-2, await ExceptionExtensions.TryOrDefault<int>(() => Task.FromException<int>(new ArgumentException()), -2, errors.Add));
            // Without a callback, the failure just becomes the default, which is why two errors
            // are recorded, not three.
            Assert.Equal(-3, ExceptionExtensions.TryOrDefault(Fail, -3));

            Assert.IsType<InvalidOperationException>(errors[0]);
            Assert.IsType<ArgumentException>(errors[1]);
            Assert.Equal(2, errors.Count);
        }

        [Fact]
        public void ExceptionTypesAreFoundDirectlyAndInsideAggregates()
        {
            var aggregate = new AggregateException(new InvalidOperationException(), new ArgumentNullException());

            // TaskCanceledException counts as a cancellation; an aggregate counts only when each
            // of its inner exceptions is one.
            Assert.True(new TaskCanceledException().IsCanceledException());
            Assert.True(new AggregateException(new OperationCanceledException(), new TaskCanceledException()).IsCanceledException());
            Assert.False(new AggregateException(new OperationCanceledException(), new ArgumentException()).IsCanceledException());
            Assert.False(new ArgumentException().IsCanceledException());

            var direct = new ArgumentException();
            // A direct match comes back as the same instance.
            Assert.True(direct.TryGetExceptionOfType<ArgumentException>(out var found));
            Assert.Same(direct, found);
            // Inside an aggregate, an inner exception assignable to the type is found, here the
            // ArgumentNullException.
            Assert.True(aggregate.TryGetExceptionOfType<ArgumentException>(out var inner));
            Assert.IsType<ArgumentNullException>(inner);
            // On failure, the out value is null.
            Assert.False(new InvalidOperationException().TryGetExceptionOfType<ArgumentException>(out var none));
            Assert.Null(none);
            Assert.False(aggregate.TryGetExceptionOfType<FormatException>(out _));

            // By default, one inner exception matching any listed type is enough. With allMatches,
            // each inner exception must match one of the listed types.
            Assert.True(aggregate.IsExceptionOfType<ArgumentException>());
            Assert.False(aggregate.IsExceptionOfType<ArgumentException>(allMatches: true));
            // Both inner types are listed, so allMatches holds; leaving InvalidOperationException
            // out makes it fail.
            Assert.True(aggregate.IsExceptionOfType<ArgumentException, InvalidOperationException>(allMatches: true));
            Assert.False(aggregate.IsExceptionOfType<FormatException, TimeoutException, IOException>());
            // Type lists of two to five entries are accepted, and a plain exception is checked
            // against the list directly.
            Assert.True(new TimeoutException().IsExceptionOfType<FormatException, IOException, TimeoutException>());
            Assert.True(aggregate.IsExceptionOfType<FormatException, IOException, TimeoutException, ArgumentException, InvalidOperationException>(allMatches: true));
            Assert.False(aggregate.IsExceptionOfType<FormatException, IOException, TimeoutException, ArgumentException>(allMatches: true));
            Assert.True(aggregate.IsExceptionOfType<FormatException, IOException, TimeoutException, InvalidOperationException>());
        }

        [Fact]
        public void SystemPathValidatesComparesAndMakesTempPaths()
        {
            // IsValid rejects a NUL character and whitespace-only text. IsEmpty treats
            // whitespace-only text and the default value as empty.
            SystemPath path = "/tmp/some/file.txt".AsPath();

            Assert.True(path.IsValid());
            Assert.False("/tmp/a\0b".AsPath().IsValid());
            Assert.False(" ".AsPath().IsValid());
            Assert.True(" ".AsPath().IsEmpty());
            Assert.True(default(SystemPath).IsEmpty());
            Assert.False(path.IsEmpty());
            // SystemPath compares with ==, != and Equals against both paths and strings, and casts
            // back to the same string.
            Assert.True(path == (SystemPath)"/tmp/some/file.txt");
            Assert.True(path != "/tmp/other".AsPath());
            Assert.True(path.Equals("/tmp/some/file.txt"));
            Assert.Equal("/tmp/some/file.txt", (string)path);

            // The random path lies directly in the temp folder. TrimEnd drops the trailing '/' of
            // GetTempPath, because GetDirectoryName returns no trailing separator.
            SystemPath temp = SystemPath.CreateRandomTempPath();
            Assert.Equal(Path.GetTempPath().TrimEnd('/'), Path.GetDirectoryName((string)temp));
            // Two calls give different paths.
            Assert.NotEqual(temp, SystemPath.CreateRandomTempPath());

            // The name is random, so the pre-made file cannot clash with files from other runs.
            string name = Path.GetRandomFileName();
            File.WriteAllText(Path.Combine(Path.GetTempPath(), name), "old");
            // Without clear, an existing file under that name is left in place; with clear, it is
            // deleted.
            Assert.True(File.Exists(SystemPath.CreateRandomTempFileName(name)));
            Assert.False(File.Exists(SystemPath.CreateRandomTempFileName(name, clear: true)));

            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name, "sub"));
            // clear also removes a folder of that name that still has content.
            Assert.False(Directory.Exists(SystemPath.CreateRandomTempFileName(name, clear: true)));
        }
    }
}
