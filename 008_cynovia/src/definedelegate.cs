using System;

namespace cynovia
{
    /// <summary>
    /// Only a holder for delegate types shared between the host and plug-ins.
    /// </summary>
    public class definedelegate
    {
        /// <summary>
        /// 控制传递数据的委托。控制面板输出数据到主程序，主程序
        /// 将数据传递到系统中。
        /// 所有者为主程序
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="something">Something.</param>
        public delegate void controlpaneldelegate(string key, object something);
        /// <summary>
        /// 传递数据的委托。处理线程不停接受数据源数据，然后调用
        /// 委托将数据传递到主控界面中。
        /// 所有者为主程序
        /// </summary>
        /// <param name="equip">设备名称</param>
        /// <param name="channel">通道名称</param>
        /// <param name="category">数据类型。1:double,2:string,3:Array</param>
        /// <param name="value">数据</param>
        public delegate void datadelegate(string equip, string channel, int category,object value);
        /// <summary>
        /// 传递日志的传递器。
        /// 所有者为主程序
        /// </summary>
        /// <param name="log">传递日志</param>
        public delegate void logdelegate(string log);
        /// <summary>
        /// Reports a device's state as text under the device's name, with no category code.
        /// </summary>
        public delegate void statedelegate(string equip, string state);
    }
}
