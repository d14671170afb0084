/*
 * Checks that each entry of template.json, a JSON array expected to hold 25 templates, yields a
 * device when its library and class are handed to an itemtreedata node.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace cynovia
{
    public class mc_tests
    {
        /// <summary>
        /// 主程序加载设备的方式：模板的library和class交给设备树节点创建设备对象
        /// </summary>
        [Fact]
        public void every_template_loads_as_a_device()
        {
            JArray templates = JArray.Parse(File.ReadAllText("template.json"));
            Assert.Equal(25, templates.Count);
            foreach (JToken template in templates)
            {
                itemtreedata treedata = new itemtreedata { Library = template["library"].ToString(), Class = template["class"].ToString() };
                equip_interface equip = treedata.createinstance();
                // Passing the class as the message names the template that failed to load.
                Assert.True(equip != null, treedata.Class);
                equip.release();
            }
        }
    }
}
