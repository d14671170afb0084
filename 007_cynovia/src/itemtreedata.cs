/*
 * Holds one device-tree node. Only Name raises change notification, so the other properties don't
 * refresh a bound view when changed.
 */
using System.Reflection;

namespace cynovia
{
    /// <summary>
    /// 设备树的节点。Name是显示的"名称-状态"，RealName是设备名称，Tag是设备对象（equip_interface）。
    /// </summary>
    public class itemtreedata : notifybase
    {
        private string m_name;
        public string Name
        {
            get { return m_name; }
            set { m_name = value; OnPropertyChanged("Name"); }
        }
        public string RealName { get; set; }
        public itemtreedata Parent { get; set; }
        public bool Expanded { get; set; }
        public bool Selected { get; set; }
        public itemtreedatatype Type { get; set; }
        public string Template { get; set; }
        public string Library { get; set; }
        public string Class { get; set; }
        public object Tag { get; set; }

        /// <summary>
        /// 创建设备对象：Library程序集中代码命名空间下的Class类
        /// </summary>
        public equip_interface createinstance()
        {
            // Loads the assembly by name and creates the type "cynovia." + Class with its
            // parameterless constructor. Assembly.CreateInstance returns null for an unknown type,
            // and that null passes through the cast.
            return (equip_interface)Assembly.Load(Library).CreateInstance("cynovia." + Class);
        }
    }
}
