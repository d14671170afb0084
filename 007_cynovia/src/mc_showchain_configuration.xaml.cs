/*
 * Dialog that lists, adds and deletes data chains, each linking one equipment's output to another
 * equipment's input, stored in equip.json under the output equipment's "output" object. Both
 * equipment boxes are filled from m_main's tree items. Choosing one fills its output or input
 * names from the instance m_main returns. Add and delete each read equip.json afresh, change the
 * JObject, write the whole file back and then call refresh, so after every change the list shows
 * what was written.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cynovia
{
    /// <summary>
    /// 数据链配置：设备的输出接到设备的输入，保存在equip.json中输出设备的"output"下：
    /// "output":{"输出":[{"equip":"输入设备","input":"输入"}]}
    /// </summary>
    public partial class mc_showchain_configuration : Window
    {
        private mc_main m_main = null;

        /// <summary>
        /// 一条数据链
        /// </summary>
        class chain
        {
            /// <summary>
            /// Plain names as stored in equip.json; ToString gives the list text, e.g. "pump.flow
            /// -&gt; tank.level".
            /// </summary>
            public string outputequip, output, inputequip, input;
            public override string ToString()
            {
                return outputequip + "." + output + " -> " + inputequip + "." + input;
            }
        }

        public mc_showchain_configuration(mc_main main)
        {
            InitializeComponent();
            m_main = main;
            foreach (itemtreedata item in m_main.m_itemsintree)
            {
                comboboxoutputequip.Items.Add(item.RealName);
                comboboxinputequip.Items.Add(item.RealName);
            }
            refresh();
        }

        private JObject read()
        {
            using (JsonTextReader reader = new JsonTextReader(File.OpenText("equip.json")))
            {
                return (JObject)JToken.ReadFrom(reader);
            }
        }

        /// <summary>
        /// StreamWriter truncates and rewrites the whole file, indented; leaving the using blocks
        /// flushes and closes it before refresh reads it again.
        /// </summary>
        private void write(JObject equip)
        {
            using (StreamWriter sw = new StreamWriter("equip.json"))
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                writer.Formatting = Formatting.Indented;
                equip.WriteTo(writer);
            }
        }

        private void refresh()
        {
            listboxchains.Items.Clear();
            foreach (JProperty equip in read().Properties())
            {
                // An equipment with no "output" key has no chains; when present, "output" must be
                // an object.
                JObject output = (JObject)equip.Value["output"];
                if (output == null) continue;
                // Each output name maps to an array of {"equip","input"} objects, and every object
                // becomes its own list line, so an output feeding two inputs shows twice.
                foreach (JProperty chainnode in output.Properties())
                    foreach (JObject input in chainnode.Value.Children<JObject>())
                        listboxchains.Items.Add(new chain { outputequip = equip.Name, output = chainnode.Name, inputequip = input["equip"].ToString(), input = input["input"].ToString() });
            }
        }

        private void comboboxequip_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // One handler serves both equipment boxes; the sender decides whether outputs or
            // inputs are listed and which name box is refilled.
            bool outputside = sender == comboboxoutputequip;
            ComboBox names = outputside ? comboboxoutput : comboboxinput;
            // Cleared before the early returns, so names of the previously chosen equipment never
            // stay behind.
            names.Items.Clear();
            ComboBox equipbox = (ComboBox)sender;
            if (equipbox.SelectedIndex == -1) return;
            equip_interface equip = m_main.getequipinstance(equipbox.SelectedItem.ToString());
            if (equip == null) return;
            foreach (string name in outputside ? equip.outputs() : equip.inputs()) names.Items.Add(name);
        }

        private void buttonadd_Click(object sender, RoutedEventArgs e)
        {
            // The name boxes are emptied whenever their equipment box changes, so a selected
            // output or input also implies its equipment is selected.
            if (comboboxoutput.SelectedIndex == -1)
            {
                textBlockmessage.Text = "请选择输出设备和输出";
                return;
            }
            if (comboboxinput.SelectedIndex == -1)
            {
                textBlockmessage.Text = "请选择输入设备和输入";
                return;
            }
            JObject equip = read();
            // Assumes the output equipment is already a top-level object in equip.json; "output"
            // and the array for this output name are created on first use.
            JObject node = (JObject)equip[comboboxoutputequip.SelectedItem.ToString()];
            if (node["output"] == null) node.Add("output", new JObject());
            JObject output = (JObject)node["output"];
            string outputname = comboboxoutput.SelectedItem.ToString();
            if (output[outputname] == null) output.Add(outputname, new JArray());
            JArray inputs = (JArray)output[outputname];
            // Matching both equipment and input lets one output feed several inputs but not the
            // same input twice.
            if (inputs.Any(i => i["equip"].ToString() == comboboxinputequip.SelectedItem.ToString() && i["input"].ToString() == comboboxinput.SelectedItem.ToString()))
            {
                textBlockmessage.Text = "该数据链已经存在";
                return;
            }
            inputs.Add(new JObject { { "equip", comboboxinputequip.SelectedItem.ToString() }, { "input", comboboxinput.SelectedItem.ToString() } });
            write(equip);
            textBlockmessage.Text = "";
            refresh();
        }

        private void buttondel_Click(object sender, RoutedEventArgs e)
        {
            chain selected = listboxchains.SelectedItem as chain;
            if (selected == null)
            {
                textBlockmessage.Text = "请选中要删除的数据链";
                return;
            }
            if (new messforme("是否要删除数据链？").ShowDialog() == false) return;
            JObject equip = read();
            JObject output = (JObject)equip[selected.outputequip]["output"];
            JArray inputs = (JArray)output[selected.output];
            // Removes only the first matching entry, which is enough since add refuses duplicates;
            // First throws if the chain is no longer in the file.
            inputs.Where(i => i["equip"].ToString() == selected.inputequip && i["input"].ToString() == selected.input).First().Remove();
            // An emptied output name is dropped, but the "output" object itself stays even when it
            // ends up empty.
            if (inputs.Count == 0) output.Remove(selected.output);
            write(equip);
            refresh();
        }
    }
}
