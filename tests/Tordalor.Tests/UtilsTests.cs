using System;
using System.Linq;
using System.Threading;
using ThreadSafeDict;
using Tordalor;
using Tordalor.Utils;
using Tordalor.Utils.ConsoleTableBuilder;
using Utilities;
using Xunit;

namespace Tordalor.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void ThreadSafeDictionaryRefusesADuplicateAndItsKeysSurviveConcurrentRemoves()
        {
            var dict = new ThreadSafeDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            dict.Add("a", 1);
            Assert.Throws<ArgumentException>(() => dict.Add("A", 2));

            for (int i = 0; i < 2000; i++)
                dict[i.ToString()] = i;
            var remover = new Thread(() => { for (int i = 0; i < 2000; i++) dict.RemoveSafe(i.ToString()); });
            remover.Start();
            int seen = 0;
            while (remover.IsAlive)
                foreach (var key in dict.Keys)
                    seen++;
            remover.Join();
            Assert.Equal(new[] { "a" }, dict.Keys.ToArray());
        }

        [Fact]
        public void AsyncResultCompletesOnceAndEndInvokeRethrows()
        {
            int callbacks = 0;
            var ar = new AsyncResult<string>(r => callbacks++, "state");
            var worker = new Thread(() => { Thread.Sleep(100); ar.SetAsCompleted(new TimeoutException("late"), false); });
            worker.Start();
            Assert.Throws<TimeoutException>(() => ar.EndInvoke());
            Assert.True(ar.IsCompleted);
            Assert.Throws<InvalidOperationException>(() => ar.SetAsCompleted("again", true));
            Assert.Equal(1, callbacks);

            var ok = new AsyncResult<string>(null, null);
            ok.SetAsCompleted("done", true);
            Assert.Equal("done", ok.EndInvoke());
        }

        [Fact]
        public void TimedLockTimesOutWhileAnotherThreadHoldsTheLock()
        {
            var sync = new object();
            var held = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            var holder = new Thread(() => { using (TimedLock.Lock(sync, TimeSpan.FromSeconds(1))) { held.Set(); release.WaitOne(); } });
            holder.Start();
            held.WaitOne();
            Assert.Throws<LockTimeoutException>(() => TimedLock.Lock(sync, TimeSpan.FromMilliseconds(50)));
            release.Set();
            holder.Join();
            using (TimedLock.Lock(sync, TimeSpan.FromMilliseconds(50))) { }
        }

        [Fact]
        public void Base32UrlRoundTripsInLettersAndDigitsAndRefusesBadInput()
        {
            foreach (var text in new[] { "", "f", "sip:+15551234567@example.com;user=phone", "Jörg Müller" })
            {
                string encoded = Base32Url.ConvertToBase32String(text);
                Assert.Matches("^[A-Z2-7]*$", encoded);
                Assert.Equal(text, Base32Url.ConvertFromBase32String(encoded));
                Assert.Equal(text, Base32Url.ConvertFromBase32String(encoded.ToLowerInvariant()));
            }
            Assert.Equal("MY", Base32Url.ConvertToBase32String("f"));
            Assert.Throws<FormatException>(() => Base32Url.ConvertFromBase32String("MY=="));
            Assert.Throws<FormatException>(() => Base32Url.ConvertFromBase32String("M"));
            Assert.Throws<FormatException>(() => Base32Url.ConvertFromBase32String("MZ"));
        }

        [Fact]
        public void TableBuilderPadsColumnsToTheirWidestCell()
        {
            var tb = new TableBuilder();
            tb.AddRow("Name", "Value");
            tb.AddRow("--", "--");
            tb.AddRow("TotalUsers", 12);
            tb.AddRow("Pool", null);
            Assert.Equal(
                "Name        Value\r\n" +
                "----------  -----\r\n" +
                "TotalUsers  12\r\n" +
                "Pool        \r\n",
                tb.Output().Replace(Environment.NewLine, "\r\n"));
        }
    }
}
