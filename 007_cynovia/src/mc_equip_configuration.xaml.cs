/*
 * Dialog for adding or editing one equipment: a name plus a template chosen from the list that
 * templates() reads from the relative path template.json. The parameterless constructor fills the
 * template box. The editing constructor chains to it, then locks the name and preselects the
 * template whose Name equals the tree item's Template. OK checks the name and the template. When
 * adding, it also reads equip.json and refuses a name that is already a top-level key there, and
 * it only sets DialogResult, writing nothing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cynovia
{
    /// <summary>
    /// 添加或修改设备：设备名称和设备模板。模板来自程序目录下的template.json。
    /// </summary>
    public partial class mc_equip_configuration : Window
    {
        /// <summary>
        /// One template entry; templates() fills the three properties from the "name", "library"
        /// and "class" fields of one element of the array in template.json.
        /// </summary>
        public class equip_template
        {
            public string Name { get; set; }
            public string Library { get; set; }
            public string Class { get; set; }
        }

        /// <summary>
        /// True for a new equipment; the editing constructor clears it, so OK skips the
        /// duplicate-name lookup in equip.json for the read-only existing name.
        /// </summary>
        private bool m_add = true;

        /// <summary>
        /// 添加设备
        /// </summary>
        public mc_equip_configuration()
        {
            InitializeComponent();
            comboBoxtemplate.ItemsSource = templates();
        }

        /// <summary>
        /// 修改设备：名称不可修改，模板预选
        /// </summary>
        public mc_equip_configuration(itemtreedata treedata) : this()
        {
            m_add = false;
            textBoxequipname.Text = treedata.RealName;
            textBoxequipname.IsReadOnly = true;
            // Works because this() already set ItemsSource; FirstOrDefault gives null when no
            // template has that name, which leaves nothing selected, and OK then asks for a
            // template.
            comboBoxtemplate.SelectedItem = ((List<equip_template>)comboBoxtemplate.ItemsSource).FirstOrDefault(t => t.Name == treedata.Template);
        }

        /// <summary>
        /// 读取设备模板文件
        /// </summary>
        public static List<equip_template> templates()
        {
            using (JsonTextReader reader = new JsonTextReader(File.OpenText("template.json")))
            {
                // The root must be an array of objects; an element lacking "name", "library" or
                // "class" yields null from the indexer, and ToString on it throws.
                return JToken.ReadFrom(reader).Select(t => new equip_template { Name = t["name"].ToString(), Library = t["library"].ToString(), Class = t["class"].ToString() }).ToList();
            }
        }

        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // Trim makes a name of only spaces count as empty.
            if (textBoxequipname.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入设备名称";
                return;
            }
            if (comboBoxtemplate.SelectedIndex == -1)
            {
                textBlockmessage.Text = "请选择设备模板";
                return;
            }
            if (m_add)
            {
                JObject equip = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText("equip.json")))
                {
                    // The root of equip.json must be an object keyed by equipment name; the lookup
                    // uses the trimmed name, so " ccd1 " is checked as "ccd1".
                    equip = (JObject)JToken.ReadFrom(reader);
                }
                if (equip[textBoxequipname.Text.Trim()] != null)
                {
                    textBlockmessage.Text = "该设备名称已经存在";
                    return;
                }
            }
            DialogResult = true;
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
