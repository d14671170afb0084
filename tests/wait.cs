using System;
using System.Threading;

namespace cynovia
{
    static class wait
    {
        /// <summary>
        /// 等待条件成立，超时返回false
        /// </summary>
        public static bool until(Func<bool> condition, int milliseconds = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                if (condition()) return true;
                Thread.Sleep(20);
            }
            return condition();
        }
    }
}
