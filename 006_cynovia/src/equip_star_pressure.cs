/*
 * Reuses the temperature sensor's connection and polling, overriding only the output name prefix
 * and passing raw register values through unchanged.
 */
using System.Windows;

namespace cynovia
{
    /// <summary>
    /// 压力传感器：与温度传感器相同的连接、配置和轮询，输出"压力1..N"为寄存器值。
    /// </summary>
    public class equip_star_pressure : equip_star_temperature, equip_interface
    {
        protected override string outputprefix { get { return "压力"; } }

        protected override double convert(int raw)
        {
            return raw;
        }

        /// <summary>
        /// Because equip_interface is listed again in the base list, calls made through the
        /// interface map to this method, not the base one.
        /// </summary>
        public new Window controlpanel()
        {
            return new equip_star_pressure_controlpanel(this);
        }
    }

    /// <summary>
    /// 压力传感器的控制面板：温度传感器的面板，标题为压力传感器
    /// </summary>
    public class equip_star_pressure_controlpanel : equip_star_temperature_controlpanel
    {
        public equip_star_pressure_controlpanel(equip_interface equip) : base(equip)
        {
            Title = "压力传感器";
        }
    }
}
