/*
 * Test helpers: wait.until polls a condition until a deadline, and hosted stands in for the host
 * around one device, writing its JSON configuration, naming it, and gathering its data, log and
 * panel events into concurrent queues the tests read while device threads write.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace cynovia
{
    static class wait
    {
        /// <summary>
        /// 等待条件成立，超时返回false
        /// </summary>
        public static bool until(Func<bool> condition, int milliseconds = 5000)
        {
            // Polls every 20 ms and checks once more after the deadline, so a condition turning
            // true right at timeout still counts.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                if (condition()) return true;
                Thread.Sleep(20);
            }
            return condition();
        }
    }

    /// <summary>
    /// A device as the host holds it: named, its configuration file written, its outputs and logs
    /// collected.
    /// </summary>
    class hosted
    {
        public readonly equip_interface equip;
        public readonly ConcurrentQueue<Tuple<string, int, object>> data = new ConcurrentQueue<Tuple<string, int, object>>();
        public readonly ConcurrentQueue<string> logs = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<Tuple<string, object>> panel = new ConcurrentQueue<Tuple<string, object>>();

        public hosted(equip_interface equip, string name, params string[] configuration)
        {
            this.equip = equip;
            JObject root = new JObject();
            // Arguments pair as key then value; an odd trailing key is dropped, and a repeated key
            // makes JObject.Add throw.
            for (int i = 0; i + 1 < configuration.Length; i += 2) root.Add(configuration[i], configuration[i + 1]);
            // Written to the working directory as the name plus _configuration.json, before the
            // name is handed to the device.
            File.WriteAllText(name + "_configuration.json", root.ToString());
            equip.setequipname(name);
            equip.dataevent += (e, channel, category, value) => data.Enqueue(Tuple.Create(channel, category, value));
            equip.logevent += log => logs.Enqueue(log);
            equip.controlpanelevent += (key, value) => panel.Enqueue(Tuple.Create(key, value));
        }

        /// <summary>
        /// 等待输出通道的值
        /// </summary>
        public object value(string channel, Func<object, bool> accept = null)
        {
            // Returns the first queued value on the channel that passes accept, or null if none
            // arrives within five seconds.
            object found = null;
            wait.until(() =>
            {
                foreach (var item in data.ToArray())
                    if (item.Item1 == channel && (accept == null || accept(item.Item3))) { found = item.Item3; return true; }
                return false;
            });
            return found;
        }

        /// <summary>
        /// 数据链：本设备的输出接到另一设备的输入，如主程序所做
        /// </summary>
        public void link(string output, hosted to, string input)
        {
            // Runs on whichever thread raises dataevent, passing category and value on unchanged.
            equip.dataevent += (e, channel, category, value) => { if (channel == output) to.equip.input(input, category, value); };
        }

        public bool logged(string text) { return wait.until(() => Array.Exists(logs.ToArray(), l => l.Contains(text))); }
    }
}
