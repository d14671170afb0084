/*
 * Wraps a moving-average filter as a device with one input channel and one output channel. Values
 * arriving through input are queued under a lock. A worker thread started by the constructor
 * drains that queue every 5 ms, passes each value through movemeanfilter and raises dataevent with
 * the result as category 4. The threshold and window length come from a JSON file named after the
 * device, loaded by setequipname, changed through action and written back by the save action.
 * release stops the worker loop.
 */
using cynovia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace cynovia
{
    //移动平均滤波设备
    public class equip_daltetra_movemeanfilter : equip_interface
    {
        #region 事件
        //定义设备的事件
        public event definedelegate.logdelegate logevent;                         //日志事件
        public event definedelegate.datadelegate dataevent;                       //数据事件
        public event definedelegate.controlpaneldelegate controlpanelevent;       //请求打开/关闭控制面板事件
        public event definedelegate.statedelegate stateevent;                     //请求打开/关闭状态监视面板事件
        #endregion

        //定义设备自身的变量
        private string m_equipname = null;              //设备名称

        //定义滤波参数
        private double m_threshold = 0.1;               //阈值
        /// <summary>
        /// Number of most recent samples that are averaged, and the part of the cache that
        /// movemeanfilter reads and writes.
        /// </summary>
        private int m_queuenumber = 32;                 //队列中数据个数
        
        /// <summary>
        /// Shared by input and by the worker thread, which both lock on it; filtering runs under
        /// the same lock.
        /// </summary>
        private Queue<double> m_queue = new Queue<double>();
        /// <summary>
        /// Set by release; the worker checks it once per pass, so it stops within one drain plus a
        /// 5 ms sleep.
        /// </summary>
        private bool m_exitthread = false;
        /// <summary>
        /// Holds the filter window with the newest sample at index 0.
        /// </summary>
        private double[] m_fCacheForMoveMeanFilter = new double[1024];

        /// <summary>
        /// 构造函数
        /// </summary>
        public equip_daltetra_movemeanfilter()
        {
            //启动数据分发线程
            m_exitthread = false;
            // The thread starts before setequipname, so data raised before a name is set carries a
            // null device name. It is a foreground thread, so it keeps the process alive until
            // release is called.
            new Thread(dispatchdata) { Name = "海川移动平均滤波设备数据分发线程" }.Start();
        }

        /// <summary>
        /// 设置设备名称
        /// </summary>
        /// <param name="equipname">设备名称</param>
        public void setequipname(string equipname)
        {
            // The name also selects the configuration file, so it has to be set before
            // updateconfiguration or the save action can find that file.
            m_equipname = equipname;
            //读取保存的设置
            updateconfiguration();
        }

        /// <summary>
        /// 获取设备的所有动作
        /// </summary>
        /// <returns></returns>
        public List<string> actions()
        {
            // These strings are the keys that actionhasparameter, actionparameterpage and action
            // compare against, so they must match exactly.
            List<string> actions = new List<string>()
            {
                "移动平均滤波阈值设置",
                "移动平均滤波队列数量设置",
                "保存设置到文件"
            };

            return actions;
        }

        /// <summary>
        /// 判断动作是否有参数
        /// </summary>
        /// <param name="actionname">动作名称</param>
        /// <returns></returns>
        public bool actionhasparameter(string actionname)
        {
            if (actionname == "移动平均滤波阈值设置"  ||
                actionname == "移动平均滤波队列数量设置")
                return true;
            else
                return false;
        }

        /// <summary>
        /// 获取动作参数输入界面
        /// </summary>
        /// <param name="actionname">动作名称</param>
        /// <returns></returns>
        public Window actionparameterpage(string actionname)
        {
            // Both parameterised actions get the same input window type; the save action needs no
            // window.
            if (actionname == "移动平均滤波阈值设置" || 
                actionname == "移动平均滤波队列数量设置")
                return new equip_daltetra_movemeanfilter_modifyto();
            else
                return null;
        }

        /// <summary>
        /// 获取参数配置界面
        /// </summary>
        /// <returns></returns>
        public Window configurationpage()
        {
            return new equip_daltetra_movemeanfilter_configuration(m_equipname);
        }

        /// <summary>
        /// 更新配置参数
        /// </summary>
        public void updateconfiguration()
        {
            try
            {
                //从配置文件读取各参数
                JObject jo = null;
                // The file name is the device name plus _configuration.json, relative to the
                // current directory. A missing file, missing key or unparsable value throws and is
                // only logged, so the earlier values stay. The one exception is when only
                // queuenumber fails: threshold has already been replaced by then.
                using (var reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    jo = (JObject)JToken.ReadFrom(reader);
                }
                if (jo != null)
                {
                    // Values are read through ToString, so the file may hold them as JSON strings
                    // or as numbers.
                    m_threshold = Double.Parse(jo["threshold"].ToString());
                    m_queuenumber = Int32.Parse(jo["queuenumber"].ToString());

                    if (logevent != null)
                        logevent(m_equipname + "更新配置成功");
                }

            }
            catch (Exception ex)
            {
                if (logevent != null)
                    logevent(ex.Message.ToString());
            }
        }

        /// <summary>
        /// 执行动作
        /// </summary>
        /// <param name="actionname">动作名称</param>
        /// <param name="actionparameter">动作参数</param>
        /// <returns></returns>
        public bool action(string actionname, string actionparameter)
        {
            if (actionname == "移动平均滤波阈值设置")
            {
                try
                {
                    // A parameter that does not parse leaves the threshold unchanged and only logs
                    // the error.
                    m_threshold = Double.Parse(actionparameter);

                    if (logevent != null)
                        logevent(m_equipname + "设置移动平均滤波阈值:" + actionparameter);
                }
                catch (Exception ex)
                {
                    if (logevent != null)
                        logevent(ex.Message.ToString());
                }
            }
            else if (actionname == "移动平均滤波队列数量设置")
            {
                try
                {
                    // The cache holds 1024 values, and an empty queue has no mean, so other lengths are
                    // refused and the old one kept.
                    int queuenumber = Int32.Parse(actionparameter);
                    if (queuenumber < 1 || queuenumber > 1024)
                        throw new Exception(m_equipname + "移动平均滤波队列数量应为1到1024");
                    m_queuenumber = queuenumber;
                    
                    if (logevent != null)
                        logevent(m_equipname + "设置移动平均滤波队列数量:" + actionparameter);
                }
                catch (Exception ex)
                {
                    if (logevent != null)
                        logevent(ex.Message.ToString());
                }
            }
            else if (actionname == "保存设置到文件")
            {
                try
                {
                    //保存各参数到配置文件
                    JObject jo = null;
                    // The existing file is read first so that keys other than these two survive
                    // the rewrite. If the file does not exist, nothing is saved and the error is
                    // logged.
                    using (var reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        jo = (JObject)JToken.ReadFrom(reader);
                    }
                    if (jo != null)
                    {
                        // Stored as text with three decimals, so a threshold of 0.12345 is saved
                        // as 0.123 and reloads as that value.
                        jo["threshold"] = m_threshold.ToString("f3");
                        jo["queuenumber"] = m_queuenumber.ToString();

                        // StreamWriter truncates and rewrites the file, and disposing the writers
                        // flushes it.
                        using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                        using (var jw = new JsonTextWriter(sw))
                        {
                            jw.Formatting = Newtonsoft.Json.Formatting.Indented;
                            jo.WriteTo(jw);
                        }
                    }

                    if (logevent != null)
                        logevent(m_equipname + "保存设置到文件");
                }
                catch (Exception ex)
                {
                    if (logevent != null)
                        logevent(ex.Message.ToString());
                }
            }

            // Returns true even when parsing or file access failed; failures show only through
            // logevent.
            return true;
        }

        /// <summary>
        /// 动作是否完成
        /// </summary>
        /// <param name="actionname"></param>
        /// <param name="actionparameter"></param>
        /// <returns></returns>
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            // Every action finishes synchronously inside action, so completion is reported at
            // once.
            return true;
        }

        /// <summary>
        /// 获取设备的控制面板接口 
        /// </summary>
        /// <returns></returns>
        public Window controlpanel()
        {
            return new equip_daltetra_movemeanfilter_controlpanel(this);
        }

        /// <summary>
        /// 获取设备的所有输入端口
        /// </summary>
        /// <returns></returns>
        public List<string> inputs()
        {
            List<string> inputs = new List<string>()
            {
                "滤波输入通道1"
            };

            return inputs;
        }

        /// <summary>
        /// 获取设备的所有输出端口
        /// </summary>
        /// <returns></returns>
        public List<string> outputs()
        {
            List<string> outputs = new List<string>()
            {
                "滤波输出通道1"
            };

            return outputs;
        }

        /// <summary>
        /// 设备的输入函数
        /// </summary>
        /// <param name="inputname">输入的端口名</param>
        /// <param name="category">输入的数据类型</param>
        /// <param name="value">输入的具体数据</param>
        public void input(string inputname, int category, object value)
        {
            // Locks the same queue the worker drains, so a call waits while a batch is being
            // filtered and dispatched.
            lock (m_queue)
            {
                if (inputname == "滤波输入通道1")
                {
                    switch (category)
                    {
                        // Only categories 2, 3 and 4 (int, float, double) are queued; any other
                        // category on this channel is ignored.
                        case 2:
                        case 3:
                        case 4:
                            {
                                // Converted to double so the filter works on a single type,
                                // whatever numeric type arrived.
                                m_queue.Enqueue(Convert.ToDouble(value));
                                break;
                            }
                    }
                }
            }
        }
        /// <summary>
        /// 数据分发  此处是对数据进行滤波，然后再通过数据事件发送
        /// </summary>
        private void dispatchdata()
        {
            while (m_exitthread == false)
            {
                lock (m_queue)
                {
                    // All queued values are drained in arrival order while the lock is held.
                    // dataevent handlers also run inside that lock, so input callers wait on them.
                    while (m_queue.Count() > 0)
                    {
                        var data = m_queue.Dequeue();        //出队

                        // Order matters because each call updates the cache that the next call
                        // uses.
                        data = movemeanfilter(data);

                        if (dataevent != null)
                            dataevent(m_equipname, "滤波输出通道1", 4, data);
                    }
                }

                // The worker polls instead of waiting on a signal, so a value can sit for about 5
                // ms before it is dispatched.
                Thread.Sleep(5);
            }
        }


        /// <summary>
        /// 获取设备状态
        /// </summary>
        /// <returns></returns>
        public string state()
        {
            // Always reports normal; no device state is tracked.
            return "正常";
        }

        /// <summary>
        /// 释放设备
        /// </summary>
        public void release()
        {
            //退出数据分发线程
            m_exitthread = true;
        }

        /// <summary>
        /// Moving average with a step reset: a new sample that differs from the newest stored one
        /// by more than the threshold refills the whole window, so the output follows the step at
        /// once instead of ramping. Example with length 4, threshold 0.1 and cache 1,1,1,1: input
        /// 1.05 shifts the cache to 1.05,1,1,1 and returns 1.0125. Input 2.0 then differs by 0.95,
        /// so the cache is refilled to 2,2,2,2 and the result is 2.0.
        /// </summary>
        private double movemeanfilter(double data)
        {
            int i;
            //滤波输出
            double fMeanValue;
            //从滤波数据缓存中读取当前时间之前的数据
            var fTmp = m_fCacheForMoveMeanFilter[0];

            //比较是否超出一定范围
            if (Math.Abs(fTmp - data) > m_threshold)
            {
                //超出范围,重新赋值数组
                for (i = 0; i < m_queuenumber; i++) m_fCacheForMoveMeanFilter[i] = data;
            }
            else
            {
                //数据移位
                for (i = m_queuenumber - 1; i > 0; i--) m_fCacheForMoveMeanFilter[i] = m_fCacheForMoveMeanFilter[i - 1];
                // The loop above copies from the top down so that no value is overwritten before
                // it moves; the oldest value drops out and slot 0 takes the new sample.
                m_fCacheForMoveMeanFilter[0] = data;
            }

            //求数组的平均值
            fMeanValue = 0;
            for (i = 0; i < m_queuenumber; i++)
                fMeanValue += m_fCacheForMoveMeanFilter[i];
            // Divides by the window length, not by the count of samples received. Until a refill
            // happens, the zeros the cache starts with pull the mean down: with length 4, a first
            // sample of 0.05 gives 0.0125.
            fMeanValue /= m_queuenumber;

            return fMeanValue;
        }

    }
}
