/*
 * Dialog for a data display item: a display name, an equipment from m_main's tree and one of that
 * equipment's outputs, read from the instance m_main returns. getresult joins the three with '_'.
 * OK accepts only when the joined text splits into exactly three parts, which rules out '_' in any
 * part: "temp_ccd1_ch1" passes, "my_temp_ccd1_ch1" gives four parts and is refused.
 */
using System.Windows;
using System.Windows.Controls;

namespace cynovia
{
    /// <summary>
    /// 添加数据显示项：显示名称、设备和它的一个输出，结果为"显示名称_设备_输出"
    /// </summary>
    public partial class showitem_text_configuration : Window, data_interface
    {
        private mc_main m_main = null;

        public showitem_text_configuration(mc_main main)
        {
            InitializeComponent();
            m_main = main;
            foreach (itemtreedata item in m_main.m_itemsintree) comboboxequip.Items.Add(item.RealName);
        }

        private void comboboxequip_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Cleared first so outputs of the previous equipment never remain; with no selection
            // or a null instance the box stays empty.
            comboboxoutput.Items.Clear();
            if (comboboxequip.SelectedIndex == -1) return;
            equip_interface equip = m_main.getequipinstance(comboboxequip.SelectedItem.ToString());
            if (equip == null) return;
            foreach (string output in equip.outputs()) comboboxoutput.Items.Add(output);
        }

        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            if (textboxshowname.Text.Trim() == "")
                textBlockmessage.Text = "请输入显示名称";
            else if (comboboxequip.SelectedIndex == -1)
                textBlockmessage.Text = "请选择设备";
            else if (comboboxoutput.SelectedIndex == -1)
                textBlockmessage.Text = "请选择输出";
            else if (getresult().Split('_').Length != 3)
                textBlockmessage.Text = "显示名称、设备和输出不能包含'_'";
            else
                DialogResult = true;
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public string getresult()
        {
            // The selected items join through their string form; buttonok calls this only after
            // both boxes have a selection.
            return textboxshowname.Text.Trim() + "_" + comboboxequip.SelectedItem + "_" + comboboxoutput.SelectedItem;
        }
    }
}
