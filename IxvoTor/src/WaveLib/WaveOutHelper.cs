/*
 * Converts nonzero native error codes into exceptions that carry the code.
 */
using System;

namespace WaveLib
{
    class WaveOutHelper
    {
        public static void Try(int err)
        {
            if (err != 0) throw new Exception(err.ToString());
        }
    }
}
