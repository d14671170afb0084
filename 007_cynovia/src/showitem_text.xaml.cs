/*
 * A user control that shows one display item and, from its delete handler, removes it after a
 * confirmation dialog: first from the main window's name table, grid and output-to-item map, then
 * from show.json, which is reread and rewritten.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace cynovia
{
    /// <summary>
    /// Interaction logic for showitem_text.xaml
    /// </summary>
    public partial class showitem_text : UserControl
    {
        /// <summary>
        /// Equipment and output keys that locate this item in m_main.m_outputtoshowitem.
        /// </summary>
        public string m_equip = null;
        public string m_output = null;
        mc_main m_main = null;
        public showitem_text(mc_main main)
        {
            InitializeComponent();
            m_main = main;
        }

        private void menuitemdelshowitem_Click(object sender, RoutedEventArgs e)
        {
            if (new messforme("是否要删除显示项？").ShowDialog() == false)
                return;
            m_main.m_showitems.Remove(textblockshowname.Text);
            m_main.gridshow.Children.Remove(this);
            // Both map levels are checked, so a missing equipment or output leaves the map
            // unchanged.
            if (m_main.m_outputtoshowitem.ContainsKey(m_equip))
            {
                if (m_main.m_outputtoshowitem[m_equip].ContainsKey(m_output))
                    m_main.m_outputtoshowitem[m_equip].Remove(m_output);
            }

            JArray jarray = null;
            using (JsonTextReader reader = new JsonTextReader(File.OpenText("show.json")))
            {
                jarray = (JArray)JToken.ReadFrom(reader);
            }
            // Entries match on "showname" against the shown name; only the first match is removed,
            // so duplicates stay in the file.
            IEnumerable<JToken> jresults = from i in jarray.Children()
                                               where i["showname"].ToString() == textblockshowname.Text
                                               select i;
            if (jresults.Any())
                jarray.Remove(jresults.First());
            // Overwrites show.json with the whole remaining array, indented.
            using (StreamWriter writer = new StreamWriter("show.json"))
            {
                using (JsonWriter jwriter = new JsonTextWriter(writer))
                {
                    jwriter.Formatting = Formatting.Indented;
                    jarray.WriteTo(jwriter);
                }
            }
        }
    }
}
