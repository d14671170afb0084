/*
 * Edits the execution plans kept in plan.json, whose root object maps each plan name to an object
 * of numbered steps, each step holding condition, notcondition, equip, action and actionparameter
 * as strings. The left list box shows the plan names, and the list view shows m_planitems, the
 * steps of the plan selected there. Every handler that changes data reads the whole file again,
 * edits the parsed tree, and writes all of it back, so the file and not the window is the record.
 * The equipment and action combo boxes, together with the parameter dialogs, fill
 * m_actionparameter and m_currentequipinstance, which the step add and modify handlers then read.
 * Selecting a plan also removes steps that point at unknown equipment or at step numbers that do
 * not exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Collections.ObjectModel;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Collections;
using System.IO;

namespace cynovia
{
    public partial class mc_plan_configuration : Window
    {
        /// <summary>
        /// One step of a plan as shown in the list view; each setter raises OnPropertyChanged with
        /// its property name so that in-place edits made by buttonmoditem_Click can reach the bound
        /// row.
        /// </summary>
        public class planitem : notifybase
        {
            private int m_index;
            public int index
            {
                get { return m_index; }
                set { m_index = value; OnPropertyChanged("index"); }
            }

            private int m_condition;
            public int condition
            {
                get { return m_condition; }
                set { m_condition = value; OnPropertyChanged("condition"); }
            }

            private int m_notcondition;
            public int notcondition
            {
                get { return m_notcondition; }
                set { m_notcondition = value; OnPropertyChanged("notcondition"); }
            }

            private string m_equip;
            public string equip
            {
                get { return m_equip; }
                set { m_equip = value; OnPropertyChanged("equip"); }
            }

            private string m_action;
            public string action
            {
                get { return m_action; }
                set { m_action = value; OnPropertyChanged("action"); }
            }

            private string m_actionparameter;
            public string actionparameter
            {
                get { return m_actionparameter; }
                set { m_actionparameter = value; OnPropertyChanged("actionparameter"); }
            }
        }

        /// <summary>
        /// Steps of the plan selected in listBoxplans; it is cleared and refilled on each plan
        /// selection and is the set that condition and notcondition numbers are checked against.
        /// </summary>
        public ObservableCollection<planitem> m_planitems = new ObservableCollection<planitem>();

        private mc_main m_main = null;

        /// <summary>
        /// Set only when a real device is picked in comboBoxequip; picking "虚拟设备" leaves the
        /// previous instance in place, and the jump branches never use it.
        /// </summary>
        private equip_interface m_currentequipinstance = null;
        /// <summary>
        /// Parameter waiting to be saved with the next added or modified step; it is reset whenever
        /// a new action is chosen and filled only by a confirmed parameter dialog.
        /// </summary>
        private string m_actionparameter = "";

        /// <summary>
        /// The list view is bound to m_planitems before Initialize runs, so later Add, Remove and
        /// Clear calls on the collection show up without rebinding.
        /// </summary>
        public mc_plan_configuration(mc_main main)
        {
            InitializeComponent();
            m_main = main;

            listViewplandetail.ItemsSource = m_planitems;

            Initialize();
        }

        /// <summary>
        /// Reads plan.json once to list the plan names, then fills the equipment choices from the
        /// main window's tree items; the root must be a JSON object or the cast throws.
        /// </summary>
        private void Initialize()
        {

            JObject o = null;
            using (JsonTextReader reader = new JsonTextReader(File.OpenText("plan.json")))
            {
                o = (JObject)JToken.ReadFrom(reader);
            }

            ListBoxItem tempitem;
            // Only the property names go into the list box; a plan's steps are read later, when
            // listBoxplans_SelectionChanged fires.
            foreach (JProperty item in o.Properties())
            {
                tempitem = new ListBoxItem();
                tempitem.Content = item.Name;
                listBoxplans.Items.Add(tempitem);             
            }

            //ComboBox初始化
            foreach (itemtreedata item in m_main.m_itemsintree)
            {
                comboBoxequip.Items.Add(item.RealName);
            }
            // This extra entry is not a device known to mc_main; the combo and load handlers treat
            // it by name and allow only the "跳转" action for it.
            comboBoxequip.Items.Add("虚拟设备");
        }

        /// <summary>
        /// Adds an empty plan under the trimmed name typed in the text box, refusing a blank name
        /// or one already present as a key in the file.
        /// </summary>
        private void buttonaddplan_Click(object sender, RoutedEventArgs e)
        {
            if(textboxplanname.Text.Trim()=="")
            {
                messforyou win1 = new messforyou("请输入执行方案名称");
                win1.Show();
                return;
            }

            //listbox增加选项
            ListBoxItem wds = new ListBoxItem();
            wds.Content = textboxplanname.Text.Trim();
            listBoxplans.Items.Add(wds);
            //修改参数
            JObject o = null;
            using (JsonTextReader reader = new JsonTextReader(File.OpenText("plan.json")))
            {
                o = (JObject)JToken.ReadFrom(reader);
            }

            // A name that already exists is refused, and the new list entry goes again.
            if (o[textboxplanname.Text.Trim()] != null)
            {
                listBoxplans.Items.Remove(wds);
                messforyou win1 = new messforyou("该执行方案名称已经存在");
                win1.Show();
                return;
            }
            // A new plan starts as an empty object; its steps are added by buttonadditem_Click,
            // which numbers them from 1.
            o.Add(textboxplanname.Text.Trim(), new JObject());

            //保存配置文件
            using (StreamWriter sw = new StreamWriter("plan.json"))
            {
                // Writing through StreamWriter on the path replaces plan.json completely with the
                // tree read above plus this change; every handler here saves the same way.
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    writer.Formatting = Formatting.Indented;
                    o.WriteTo(writer);
                }
            }
        }

        /// <summary>
        /// Renames the selected plan in the file and in the list box, after checking that a plan is
        /// selected and that a name was typed.
        /// </summary>
        private void buttonmodplan_Click(object sender, RoutedEventArgs e)
        {
            if (listBoxplans.SelectedIndex == -1)
            {
                messforyou win1 = new messforyou("请选中修改项");
                win1.Show();
                return;
            }
            if (textboxplanname.Text.Trim() == "")
            {
                messforyou win1 = new messforyou("请输入执行方案名称");
                win1.Show();
                return;
            }

            ListBoxItem tagetitem = (ListBoxItem)(listBoxplans.SelectedItem);
            JObject o = null;
            using (JsonTextReader reader = new JsonTextReader(File.OpenText("plan.json")))
            {
                o = (JObject)JToken.ReadFrom(reader);
            }
            // The check also refuses the plan's own current name: typing "A" while "A" is selected
            // finds key "A" and stops with the exists message.
            if (o[textboxplanname.Text.Trim()] != null)
            {
                messforyou win1 = new messforyou("该执行方案名称已经存在");
                win1.Show();
                return;
            }

            // The plan keeps its steps and its place in the file under the new name.
            JProperty plan = o.Property(tagetitem.Content.ToString());
            JProperty renamed = new JProperty(textboxplanname.Text.Trim(), plan == null ? new JObject() : plan.Value);
            // If the selected name is no longer in the file, the new name is added at the end with
            // no steps instead of replacing anything.
            if (plan == null) o.Add(renamed);
            else plan.Replace(renamed);
            // Only the list box text changes; m_planitems keeps the steps already loaded, which
            // belong to the same plan.
            tagetitem.Content = textboxplanname.Text.Trim();

            //保存配置文件
            using (StreamWriter sw = new StreamWriter("plan.json"))
            {
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    writer.Formatting = Formatting.Indented;
                    o.WriteTo(writer);
                }
            }
        }

        /// <summary>
        /// Deletes the selected plan from the list box and from plan.json after the user confirms.
        /// </summary>
        private void buttondelplan_Click(object sender, RoutedEventArgs e)
        {
            if (listBoxplans.SelectedIndex == -1)
            {
                messforyou win1 = new messforyou("请选中删除项");
                win1.Show();
                return;
            }

            messforme win2 = new messforme("是否要删除执行方案？");
            // ShowDialog returns a nullable bool, so the delete goes ahead on true and also on
            // null; only an explicit false cancels it.
            if (win2.ShowDialog() != false)
            {
                //listbox减少选项
                ListBoxItem tagetitem = (ListBoxItem)(listBoxplans.SelectedItem);
                // The removed item object still holds its Content, so it supplies the key for the
                // file removal below.
                listBoxplans.Items.Remove(tagetitem);
                //修改参数
                JObject o = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText("plan.json")))
                {
                    o = (JObject)JToken.ReadFrom(reader);
                }

                o.Remove(tagetitem.Content.ToString());

                //保存配置文件
                using (StreamWriter sw = new StreamWriter("plan.json"))
                {
                    using (JsonWriter writer = new JsonTextWriter(sw))
                    {
                        writer.Formatting = Formatting.Indented;
                        o.WriteTo(writer);
                    }
                }
            }
        }

        /// <summary>
        /// Validates the form and appends a new step to the selected plan, first in plan.json and
        /// then in m_planitems.
        /// </summary>
        private void buttonadditem_Click(object sender, RoutedEventArgs e)
        {
            if (listBoxplans.SelectedIndex == -1)
            {
                messforyou win1 = new messforyou("请选中需要新建内容的执行方案");
                win1.Show();
                return;
            }

            if (textBoxcondition.Text.Trim() == "")
            {
                messforyou win1 = new messforyou("请输入条件,无条件请输入0");
                win1.Show();
                return;
            }
            if (!tool.IsInt(textBoxcondition.Text.Trim()))
            {
                messforyou win1 = new messforyou("条件应该是数字");
                win1.Show();
                return;
            }
            int condition1 = int.Parse(textBoxcondition.Text.Trim());
            // 0 means no condition; any other number must equal the index of a step already
            // loaded, e.g. 3 is accepted only if a step numbered 3 is in m_planitems.
            if (condition1 != 0)
            {
                var canoneed = from i in m_planitems where i.index == condition1 select i;
                if (!canoneed.Any())
                {
                    messforyou win1 = new messforyou("该条件不存在");
                    win1.Show();
                    return;
                }
            }

            if (textboxnotcondition.Text.Trim() == "")
            {
                messforyou win1 = new messforyou("请输入条件失败序号,无需跳转请输入0");
                win1.Show();
                return;
            }
            if (!tool.IsInt(textboxnotcondition.Text.Trim()))
            {
                messforyou win1 = new messforyou("条件失败序号应该是数字");
                win1.Show();
                return;
            }
            int notcondition1 = int.Parse(textboxnotcondition.Text.Trim());
            if (notcondition1 != 0)
            {
                var canoneed = from i in m_planitems where i.index == notcondition1 select i;
                if (!canoneed.Any())
                {
                    messforyou win1 = new messforyou("该条件失败序号不存在");
                    win1.Show();
                    return;
                }
            }

            if (comboBoxequip.SelectedIndex == -1)
            {
                messforyou win1 = new messforyou("请选择执行设备");
                win1.Show();
                return;
            }
            if (comboBoxaction.SelectedIndex == -1)
            {
                messforyou win1 = new messforyou("请选择执行动作");
                win1.Show();
                return;
            }
            // A parameter is demanded only when the parameter button is enabled, which
            // comboBoxaction_SelectionChanged decides for the chosen action.
            if (buttonactionparameter.IsEnabled)
            {
                if (m_actionparameter == "")
                {
                    messforyou win1 = new messforyou("请配置执行动作参数");
                    win1.Show();
                    return;
                }
            }


            string key = ((ListBoxItem)(listBoxplans.SelectedItem)).Content.ToString();
            JObject o = null;
            using (JsonTextReader reader = new JsonTextReader(File.OpenText("plan.json")))
            {
                o = (JObject)JToken.ReadFrom(reader);
            }
            JObject valueO = (JObject)o[key];
            // If the selected plan is missing from the file, it is created here so the new step
            // has an object to go into.
            if (valueO == null) 
            {
                valueO = new JObject();
                o.Add(key, valueO);
            }


            // The new number is one more than the last step in the list, or 1 for an empty plan;
            // with steps 1, 2 and 5 loaded in that order, the new step gets 6.
            int index = 1;
            if (m_planitems.Count() > 0)
                index = m_planitems[ m_planitems.Count()-1].index + 1;

            JObject NewDoing = new JObject();
            // Numbers are stored as strings; listBoxplans_SelectionChanged turns them back into
            // int with int.Parse when the plan is loaded.
            NewDoing["condition"] = condition1.ToString();
            NewDoing["notcondition"] = notcondition1.ToString();
            NewDoing["equip"] = comboBoxequip.SelectedItem.ToString();
            NewDoing["action"] = comboBoxaction.SelectedItem.ToString();
            NewDoing["actionparameter"] = m_actionparameter;
            valueO.Add(index.ToString(), NewDoing);


            //写执行方案文件
            using (StreamWriter sw = new StreamWriter("plan.json"))
            {
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    writer.Formatting = Formatting.Indented;
                    o.WriteTo(writer);
                }
            }


            // The list view entry is built from the same values only after the file is saved, so a
            // failed write leaves the list unchanged.
            planitem m_planitem = new planitem();
            m_planitem.index = index;
            m_planitem.condition = condition1;
            m_planitem.notcondition = notcondition1;
            m_planitem.equip = comboBoxequip.SelectedItem.ToString();
            m_planitem.action = comboBoxaction.SelectedItem.ToString();
            m_planitem.actionparameter = m_actionparameter;

            m_planitems.Add(m_planitem);
        }

        /// <summary>
        /// Applies the form values to the step selected in the list view, keeping its number, and
        /// saves the change under the same number in plan.json.
        /// </summary>
        private void buttonmoditem_Click(object sender, RoutedEventArgs e)
        {
            if (listBoxplans.SelectedIndex == -1)
            {
                messforyou win1 = new messforyou("请选中需要新建内容的执行方案");
                win1.Show();
                return;
            }
            if (listViewplandetail.SelectedIndex == -1)
            {
                messforyou win1 = new messforyou("请选中需要修改该的项");
                win1.Show();
                return;
            }

            if (textBoxcondition.Text.Trim() == "")
            {
                messforyou win1 = new messforyou("请输入条件,无条件请输入0");
                win1.Show();
                return;
            }
            if (!tool.IsInt(textBoxcondition.Text.Trim()))
            {
                messforyou win1 = new messforyou("条件应该是数字");
                win1.Show();
                return;
            }
            int condition1 = int.Parse(textBoxcondition.Text.Trim()); 
            if (condition1 != 0)
            {
                var canoneed = from i in m_planitems where i.index == condition1 select i;
                if (!canoneed.Any())
                {
                    messforyou win1 = new messforyou("该条件不存在");
                    win1.Show();
                    return;
                }
            }

            if (textboxnotcondition.Text.Trim() == "")
            {
                messforyou win1 = new messforyou("请输入条件失败序号,无需跳转请输入0");
                win1.Show();
                return;
            }
            if (!tool.IsInt(textboxnotcondition.Text.Trim()))
            {
                messforyou win1 = new messforyou("条件失败序号应该是数字");
                win1.Show();
                return;
            }
            int notcondition1 = int.Parse(textboxnotcondition.Text.Trim());
            if(notcondition1!=0)
            {
                var canoneed = from i in m_planitems where i.index == notcondition1 select i;
                if (!canoneed.Any())
                {
                    messforyou win1 = new messforyou("该条件失败序号不存在");
                    win1.Show();
                    return;
                }
            }

            if (comboBoxequip.SelectedIndex == -1)
            {
                messforyou win1 = new messforyou("请选择执行设备");
                win1.Show();
                return;
            }
            if (comboBoxaction.SelectedIndex == -1)
            {
                messforyou win1 = new messforyou("请选择执行动作");
                win1.Show();
                return;
            }
            if (buttonactionparameter.IsEnabled)
            {
                if (m_actionparameter == "")
                {
                    messforyou win1 = new messforyou("请配置执行动作参数");
                    win1.Show();
                    return;
                }
            }        


            // The selected row's object is edited in place, so the list view changes before the
            // file is read or written.
            planitem m_planitem = (planitem)(listViewplandetail.SelectedItem);
            m_planitem.condition = condition1;
            m_planitem.notcondition = notcondition1;
            m_planitem.equip = comboBoxequip.SelectedItem.ToString();
            m_planitem.action = comboBoxaction.SelectedItem.ToString();
            m_planitem.actionparameter = m_actionparameter;

            string key = ((ListBoxItem)(listBoxplans.SelectedItem)).Content.ToString();
            JObject o = null;
            using (JsonTextReader reader = new JsonTextReader(File.OpenText("plan.json")))
            {
                o = (JObject)JToken.ReadFrom(reader);
            }
            JObject valueO = (JObject)o[key];
            // When the plan is no longer in the file, the in-memory edits above stay but nothing
            // is written.
            if (valueO == null) return;

            // Steps are keyed by their number as a string, the same key buttonadditem_Click used
            // when it created them.
            JObject NewDoing = (JObject)valueO[m_planitem.index.ToString()];
            NewDoing["condition"] = condition1.ToString();
            NewDoing["notcondition"] = notcondition1.ToString();
            NewDoing["equip"] = comboBoxequip.SelectedItem.ToString();
            NewDoing["action"] = comboBoxaction.SelectedItem.ToString();
            NewDoing["actionparameter"] = m_actionparameter;


            //写执行方案文件
            using (StreamWriter sw = new StreamWriter("plan.json"))
            {
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    writer.Formatting = Formatting.Indented;
                    o.WriteTo(writer);
                }
            }
        }

        /// <summary>
        /// Removes the selected step from the list view and from the selected plan in plan.json
        /// after confirmation.
        /// </summary>
        private void buttondelitem_Click(object sender, RoutedEventArgs e)
        {
            if (listBoxplans.SelectedIndex == -1)
            {
                messforyou win1 = new messforyou("请选中需要删除内容的执行方案");
                win1.Show();
                return;
            }
            if (listViewplandetail.SelectedIndex == -1)
            {
                messforyou win1 = new messforyou("请选中需要删除的项");
                win1.Show();
                return;
            }

            messforme win2 = new messforme("是否要删除执行方案项？");
            if (win2.ShowDialog() != false)
            {
                planitem m_planitem = (planitem)(listViewplandetail.SelectedItem);
                // The step leaves m_planitems before the file is read, so it is gone from the view
                // even if the plan key turns out to be missing below.
                m_planitems.Remove(m_planitem);

                string key = ((ListBoxItem)(listBoxplans.SelectedItem)).Content.ToString();
                JObject o = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText("plan.json")))
                {
                    o = (JObject)JToken.ReadFrom(reader);
                }
                JObject valueO = (JObject)o[key];
                if (valueO == null) return;

                // Steps whose condition or notcondition named this number are not changed here;
                // the pruning in listBoxplans_SelectionChanged removes them the next time this
                // plan is selected.
                valueO.Remove(m_planitem.index.ToString());

                //写执行方案文件
                using (StreamWriter sw = new StreamWriter("plan.json"))
                {
                    using (JsonWriter writer = new JsonTextWriter(sw))
                    {
                        writer.Formatting = Formatting.Indented;
                        o.WriteTo(writer);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the action list for the chosen equipment: "虚拟设备" gets only "跳转", and a real
        /// device offers the action names it returns from actions().
        /// </summary>
        private void comboBoxequip_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (comboBoxequip.SelectedIndex == -1) return;

            string instancenametofind = comboBoxequip.SelectedItem.ToString();

            if (instancenametofind == "虚拟设备")
            {
                // Clearing the items clears the action selection, so
                // comboBoxaction_SelectionChanged sees index -1 and returns without changes.
                comboBoxaction.Items.Clear();
                comboBoxaction.Items.Add("跳转");
            } 
            else
            {
                // If mc_main returns no instance for the name, the handler stops and keeps the old
                // action list.
                m_currentequipinstance = m_main.getequipinstance(instancenametofind);
                if (m_currentequipinstance == null) return;

                //当选择的设备里设备提供的方法列表
                comboBoxaction.Items.Clear();
                List<string> str = m_currentequipinstance.actions();
                foreach (string item in str)
                    comboBoxaction.Items.Add(item);
            }
        }

        /// <summary>
        /// Resets the pending parameter for the newly chosen action and enables the parameter
        /// button only when that action takes one.
        /// </summary>
        private void comboBoxaction_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (comboBoxaction.SelectedIndex == -1) return;

            // "跳转" always takes a parameter, the jump target picked in
            // mc_plan_virtualequip_jumpto.
            if (comboBoxaction.SelectedItem.ToString() == "跳转")
            {
                m_actionparameter = "";
                buttonactionparameter.IsEnabled = true;
            }
            else
            {
                // Without a device instance, neither m_actionparameter nor the button state is
                // changed.
                if (m_currentequipinstance == null) return;
                // The stored parameter is cleared when the action changes, so a parameter set for
                // another action is not carried over.
                m_actionparameter = "";
                //动作是否有参数
                bool exist = m_currentequipinstance.actionhasparameter(comboBoxaction.SelectedItem.ToString());
                if (exist) buttonactionparameter.IsEnabled = true;
                else buttonactionparameter.IsEnabled = false;
            }
        }

        /// <summary>
        /// Opens the parameter dialog for the chosen action and keeps its result in
        /// m_actionparameter for the next add or modify.
        /// </summary>
        private void buttonactionparameter_Click(object sender, RoutedEventArgs e)
        {
            if (comboBoxaction.SelectedIndex == -1) return;
                    
            if (comboBoxaction.SelectedItem.ToString() == "跳转")
            {
                var tmp = new mc_plan_virtualequip_jumpto();
                // The result is read only when the dialog returns true; closing it any other way
                // keeps the earlier value.
                if (tmp.ShowDialog() == true) m_actionparameter = ((data_interface)tmp).getresult();
            }
            else
            {
                if (m_currentequipinstance == null) return;

                // The device supplies the parameter page for the action; a null page means nothing
                // is shown and the parameter stays as it was.
                Window m_virtualwindow = m_currentequipinstance.actionparameterpage(comboBoxaction.SelectedItem.ToString());
                if (m_virtualwindow != null)
                {
                    if (m_virtualwindow.ShowDialog() == true) m_actionparameter = ((data_interface)m_virtualwindow).getresult();
                }
            }
        }

        /// <summary>
        /// Loads the selected plan's steps from plan.json into m_planitems, drops steps that can no
        /// longer run, and saves the trimmed plan back.
        /// </summary>
        private void listBoxplans_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //修改选中的执行方案
            if (listBoxplans.SelectedIndex == -1) return;

            // The list is emptied before reading, so a plan missing from the file shows no steps
            // at all.
            m_planitems.Clear();

            string key = ((ListBoxItem)(listBoxplans.SelectedItem)).Content.ToString();
            JObject o = null;
            using (JsonTextReader reader = new JsonTextReader(File.OpenText("plan.json")))
            {
                o = (JObject)JToken.ReadFrom(reader);
            }
            JObject valueO = (JObject)o[key];
            if (valueO == null) return;
            


            planitem tmp;
            // Each property name is the step number and its value holds the fields; a name or
            // number that is not an integer makes int.Parse throw a FormatException.
            foreach (JProperty item in valueO.Properties()) 
            {
                tmp = new planitem();
                tmp.index = int.Parse(item.Name);
                tmp.condition = int.Parse(((JObject)item.Value)["condition"].ToString());
                tmp.notcondition = int.Parse(((JObject)item.Value)["notcondition"].ToString());
                tmp.equip = ((JObject)item.Value)["equip"].ToString();
                tmp.action = ((JObject)item.Value)["action"].ToString();
                tmp.actionparameter = ((JObject)item.Value)["actionparameter"].ToString();
                m_planitems.Add(tmp);
            }

            m_planitems.OrderBy(i => i.index);

            // First pass: steps whose equipment mc_main cannot find are collected and removed from
            // both the list and the file tree; "虚拟设备" steps are skipped since they have no
            // instance.
            ArrayList al = new ArrayList();
            foreach (planitem i in m_planitems)
            {
                if (i.equip == "虚拟设备") continue;

                equip_interface equ_tmp = m_main.getequipinstance(i.equip);
                if (equ_tmp == null) 
                    al.Add(i);
            }
            for (int i = 0; i < al.Count; i++)
            {
                m_planitems.Remove((planitem)al[i]);
                valueO.Remove(((planitem)al[i]).index.ToString());
            }
            al.Clear();

            //删减跳转语句中不存在的跳转
            foreach (planitem anotherone in m_planitems) //条件项不存在的方案项从执行方案中删除
            {
                // Each pass checks against the list as the earlier passes left it; with steps 1, 2
                // (condition 1) and 3 (condition 2), dropping step 1 makes step 2 go here, while
                // step 3 is kept in this load because step 2 was still present during the scan.
                if (anotherone.condition == 0) continue;

                var canoneed = from i in m_planitems where i.index == anotherone.condition select i;
                if (!canoneed.Any())
                    al.Add(anotherone);
            }
            for (int i = 0; i < al.Count; i++)
            {
                m_planitems.Remove((planitem)al[i]);
                valueO.Remove(((planitem)al[i]).index.ToString());
            }
            al.Clear();
            // Same check for the step number used when the condition fails, again with 0 meaning
            // no jump.
            foreach (planitem anotherone in m_planitems) //条件失败项不存在的方案项从执行方案中删除
            {
                if (anotherone.notcondition == 0) continue;

                var canoneed = from i in m_planitems where i.index == anotherone.notcondition select i;
                if (!canoneed.Any())
                    al.Add(anotherone);
            }
            for (int i = 0; i < al.Count; i++)
            {
                m_planitems.Remove((planitem)al[i]);
                valueO.Remove(((planitem)al[i]).index.ToString());
            }

            //写执行方案文件
            using (StreamWriter sw = new StreamWriter("plan.json"))
            {
                // The file is rewritten on every plan selection, whether or not any step was
                // removed.
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    writer.Formatting = Formatting.Indented;
                    o.WriteTo(writer);
                }
            }
        }

        /// <summary>
        /// DragMove throws InvalidOperationException unless the primary mouse button is down, and
        /// the empty catch ignores that case so the window can be dragged by any point.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { this.DragMove(); } catch { }
        }

        /// <summary>
        /// The image acts as the close button; closing discards only the window, since each change
        /// was already written to plan.json.
        /// </summary>
        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
    }
}
