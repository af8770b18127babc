using System;
using System.Diagnostics;

namespace SolsaFen
{
    /// <summary>
    /// Measures the milliseconds since Start, plus a fake offset set beforehand with FakeTime.
    /// End before Start counts from construction.
    /// </summary>
    public class CheckTimeSpane
    {
        Stopwatch m_watch = Stopwatch.StartNew();
        long m_fake = 0;

        public void Start()
        {
            m_watch.Reset();
            m_watch.Start();
        }

        public long End()
        {
            return m_watch.ElapsedMilliseconds + m_fake;
        }

        public void FakeTime(long fake)
        {
            m_fake = fake;
        }
    }
}
