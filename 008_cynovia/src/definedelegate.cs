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
        /// <param name="category">数据类型，见datacategory。1:bool,2:int,3:float,4:double,5:string,6:byte[],7:double[]</param>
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
        /// <summary>
        /// 数据类型代码
        /// </summary>
        public enum datacategory { datadouble = 4 }
    }

    /// <summary>
    /// 数据类型代码，与definedelegate.datacategory相同
    /// </summary>
    public enum data_type { single_boolean = 1, single_int = 2, single_float = 3, single_double = 4, single_string = 5, single_bytes = 6, single_doublestring = 7 }

    /// <summary>
    /// 数据类型代码，与definedelegate.datacategory相同
    /// </summary>
    public class definedefine
    {
        public enum datatype { add7 = 1, integer = 2, single = 3, d_double = 4, str = 5, bytes = 6, d_doublearr = 7 }
    }
}
