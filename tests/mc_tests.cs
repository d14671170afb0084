using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace cynovia
{
    public class mc_tests
    {
        /// <summary>
        /// 主程序加载设备的方式：Assembly.Load(library)，CreateInstance("cynovia." + class)
        /// </summary>
        [Fact]
        public void every_template_loads_as_a_device()
        {
            JArray templates = JArray.Parse(File.ReadAllText("template.json"));
            Assert.Equal(25, templates.Count);
            foreach (JToken template in templates)
            {
                Assembly a = Assembly.Load(template["library"].ToString());
                object equip = a.CreateInstance("cynovia." + template["class"]);
                Assert.True(equip is equip_interface, template["class"].ToString());
                ((equip_interface)equip).release();
            }
        }
    }
}
