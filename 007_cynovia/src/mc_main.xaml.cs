/*
 * Acts as the main window of a device manager, driven by four JSON files in the working directory.
 * Initialize loads devices from equip.json into the tree, creates a driver instance for each and
 * subscribes to its log, data and state events. It then loads display tiles from show.json, plans
 * from plan.json and data chains from the "output" sections of equip.json. A data event from a
 * device is passed on to the chained inputs of other devices and shown in the tile bound to that
 * device and output. Plans run on a worker thread that waits on step conditions by polling once a
 * second. Devices are looked up by RealName in m_itemsintree, so tiles, chains and plans can only
 * resolve devices that have already been loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Threading;
using System.Text;
using System.Windows.Threading;

namespace cynovia
{
    public partial class mc_main : Window
    {
        /// <summary>
        /// Tray icon used to bring the window back after imageMini hides it; it is disposed in
        /// Window_Closing.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon;
        /// <summary>
        /// One tree node per device in equip.json. Tag holds the created equip_interface, or null
        /// when creation failed, and getequipinstance finds nodes by RealName.
        /// </summary>
        public ObservableCollection<itemtreedata> m_itemsintree = new ObservableCollection<itemtreedata>();
        /// <summary>
        /// Tiles keyed by display name, used to reject a second tile with the same name. On load,
        /// the first tile with a given name is the one kept here.
        /// </summary>
        public Dictionary<string, showitem_text> m_showitems = new Dictionary<string, showitem_text>();
        /// <summary>
        /// Source device name, then output channel, then the single tile that shows that channel.
        /// instance_dataevent writes incoming values to the tile found here.
        /// </summary>
        public Dictionary<string,Dictionary<string,showitem_text>> m_outputtoshowitem = new Dictionary<string, Dictionary<string, showitem_text>>();
        /// <summary>
        /// Point of the last right-click on gridshow, in gridshow coordinates; a tile added from
        /// the context menu is placed there.
        /// </summary>
        Point m_mouserightdownposition = new Point();

        /// <summary>
        /// Plan name mapped to its steps sorted by index, after updateplan has dropped steps that
        /// cannot be resolved.
        /// </summary>
        Dictionary<string,List<mc_plan_configuration.planitem>> m_plans=new Dictionary<string,List<mc_plan_configuration.planitem>>();
        /// <summary>
        /// True while a plan thread runs, so only one plan runs at a time. The worker reads it
        /// before each step and each second while it waits, so clearing it stops the run at the
        /// next check.
        /// </summary>
        bool m_playingplan = false;
        /// <summary>
        /// Name of the running plan. It also tells endplan and buttonplan_Click which button
        /// belongs to the run.
        /// </summary>
        string m_nowexecutingplan = "";
        /// <summary>
        /// One target of a data chain: the receiving device instance and the name of its input.
        /// </summary>
        internal class equipinput
        {
            private equip_interface m_equip;
            private string m_input;

            public equip_interface equip
            {
                get { return m_equip; }
                set { m_equip = value; }
            }

            public string input
            {
                get { return m_input; }
                set { m_input = value; }
            }
        }
        /// <summary>
        /// Source device, then output channel, then the targets that receive each value. Rebuilt
        /// from equip.json by updatedatachain.
        /// </summary>
        Dictionary<string, Dictionary<string, List<equipinput>>> m_outputtoequipinput = new Dictionary<string, Dictionary<string, List<equipinput>>>();

        /// <summary>
        /// Initialize reads equip.json, show.json and plan.json before the tray icon exists.
        /// File.OpenText throws if any of these files is missing, so the window is never
        /// constructed.
        /// </summary>
        public mc_main()
        {
            InitializeComponent();
            this.Initialize();

            notifyIcon = new System.Windows.Forms.NotifyIcon();
            notifyIcon.BalloonTipText = "远航设备管理平台...";
            notifyIcon.ShowBalloonTip(2000);
            notifyIcon.Text = "远航设备管理平台...";
            notifyIcon.Icon = new System.Drawing.Icon("daltetra.ico");
            notifyIcon.Visible = true;
            // Only a left double-click restores the window; other buttons are ignored.
            notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler((o, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left) this.Show(o, e);
            });
        }
        /// <summary>
        /// Devices must be loaded first, because updateplan and updatedatachain resolve device
        /// names through m_itemsintree.
        /// </summary>
        private void Initialize()
        {
            using (JsonTextReader reader = new JsonTextReader(File.OpenText("equip.json")))
            {
                JObject equip = (JObject)JToken.ReadFrom(reader);

                foreach (JProperty node in equip.Properties())
                {
                    itemtreedata treedata = new itemtreedata();
                    treedata.RealName = node.Name;
                    treedata.Parent = null;
                    treedata.Expanded = true;
                    treedata.Selected = false;
                    treedata.Type = itemtreedatatype.equip;
                    // Every device entry needs "template", "library" and "class" keys. A missing
                    // key makes the indexer return null and ToString throw outside the try block
                    // below.
                    treedata.Template = ((JObject)node.Value)["template"].ToString();
                    treedata.Library = ((JObject)node.Value)["library"].ToString();
                    treedata.Class = ((JObject)node.Value)["class"].ToString();

                    equip_interface v = null;
                    // If createinstance throws, the node is still added, with Tag null and the
                    // suffix "-未知" on its name. Later lookups then return null for this device.
                    try 
                    { 
                        v = treedata.createinstance();
                        if (v != null)
                        {
                            v.setequipname(node.Name);//send equip name to equip class
                            //注册事件
                            v.logevent += instance_logevent;//register log event
                            v.dataevent += instance_dataevent;//register data event
                            v.stateevent += instance_stateevent;

                            // The shown name is RealName, a dash and the driver's current state;
                            // instance_stateevent rewrites it when the state changes.
                            treedata.Name = node.Name + "-" + v.state();
                        }
                    }
                    catch 
                    {
                        treedata.Name = node.Name + "-未知";
                    }

                    treedata.Tag = v;
                    this.m_itemsintree.Add(treedata);
                }

                treeviewequip.ItemsSource = m_itemsintree;
            }
            // show.json is an array of objects with showname, x, y, equip and output. x and y are
            // parsed with double.Parse in the current culture, and menuitemadddatashowitem_Click
            // writes them with "f1".
            using (JsonTextReader reader = new JsonTextReader(File.OpenText("show.json")))
            {
                JArray show = (JArray)JToken.ReadFrom(reader);
                foreach (JObject o in show.Children())
                {
                    showitem_text wt = new showitem_text(this);
                    wt.textblockshowname.Text = o["showname"].ToString();
                    gridshow.Children.Add(wt);

                    wt.SetValue(Canvas.LeftProperty, double.Parse(o["x"].ToString()));
                    wt.SetValue(Canvas.TopProperty, double.Parse(o["y"].ToString()));

                    // Every tile is added to the grid, but with a duplicate display name only the
                    // first one is kept in m_showitems.
                    if (!m_showitems.ContainsKey(o["showname"].ToString()))
                        m_showitems.Add(o["showname"].ToString(), wt);

                    string e = o["equip"].ToString();
                    string ot = o["output"].ToString();

                    wt.m_equip = e;
                    wt.m_output = ot;
                    // On load, only the first tile for an equip/output pair goes into the map, so
                    // it alone gets live values.
                    if (!m_outputtoshowitem.ContainsKey(e))
                        m_outputtoshowitem.Add(e,new Dictionary<string, showitem_text>());
                    if(!m_outputtoshowitem[e].ContainsKey(ot))
                        m_outputtoshowitem[e].Add(ot, wt);
                }
            }
            // Both need m_itemsintree filled, because they drop steps and chain targets whose
            // device is not loaded.
            updateplan();
            updatedatachain();
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element to its TreeViewItem. A right-click
        /// that is not on an item builds no menu. Header is the bound itemtreedata, because the
        /// tree uses m_itemsintree as its ItemsSource.
        /// </summary>
        private void treeviewequip_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject depObj = e.OriginalSource as DependencyObject;
            while (depObj != null)
            {
                if (depObj.GetType() == typeof(TreeViewItem))
                    break;
                depObj = VisualTreeHelper.GetParent(depObj);
            }

            if (depObj != null)
            {
                TreeViewItem tvItem = depObj as TreeViewItem;
                CreateContextMenu(tvItem.Header);
            }
        }
        /// <summary>
        /// For a device node, rebuilds the menuitemacton submenu from the driver's action names.
        /// Each entry carries the tree node in its Tag, and that is how menuitem_Click finds the
        /// driver.
        /// </summary>
        void CreateContextMenu(object positionItem)
        {
            itemtreedata p = (itemtreedata)positionItem;

            if (p.Type == itemtreedatatype.equip)
            {
                menuitemacton.Items.Clear();

                if (((itemtreedata)positionItem).Tag != null)
                {
                    List<string> actions = ((equip_interface)((itemtreedata)positionItem).Tag).actions();

                    foreach (string action in actions)
                    {
                        MenuItem menuitem = new MenuItem();
                        menuitem.Tag = p;
                        menuitem.Header = action;
                        menuitem.Click += new RoutedEventHandler(menuitem_Click);

                        menuitemacton.Items.Add(menuitem);
                    }
                }
            }
        }
        /// <summary>
        /// An action without a parameter runs at once with null. Otherwise the driver's parameter
        /// window opens modally and its data_interface result is passed on; on cancel, or when the
        /// driver gives no window, nothing runs.
        /// </summary>
        private void menuitem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem m = sender as MenuItem;
            equip_interface t = (equip_interface)((itemtreedata)m.Tag).Tag;
            string action = m.Header.ToString();

            if (!t.actionhasparameter(action))
            {
                t.action(action, null);
            }
            else
            {
                Window w = t.actionparameterpage(action);
                if (w != null)
                {
                    if (w.ShowDialog() == true)
                    {
                        string parameter = ((data_interface)w).getresult();
                        t.action(action, parameter);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a device in two stages: the new entry is written to equip.json, then a node is
        /// built as in Initialize. updatedatachain is not called here, so the new device gets no
        /// chain entries until it next runs.
        /// </summary>
        private void menuitemaddequip_Click(object sender, RoutedEventArgs e)
        {
            mc_equip_configuration ec = new mc_equip_configuration();

            if (ec.ShowDialog() == true)
            {
                JObject equip = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText("equip.json")))
                {
                    equip = (JObject)JToken.ReadFrom(reader);
                }

                mc_equip_configuration.equip_template planitem = (mc_equip_configuration.equip_template)ec.comboBoxtemplate.SelectedItem;
                JObject object_add = new JObject();
                object_add.Add("template", planitem.Name);
                object_add.Add("library", planitem.Library);
                object_add.Add("class", planitem.Class);
                // JObject.Add throws on a name that is already a property. In that case nothing is
                // written and no node is added.
                equip.Add(ec.textBoxequipname.Text.Trim(), object_add);

                // StreamWriter truncates equip.json, so the whole object read above is written
                // back.
                using (StreamWriter sw = new StreamWriter("equip.json"))
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    writer.Formatting = Formatting.Indented;
                    equip.WriteTo(writer);
                }

                itemtreedata treedata = new itemtreedata();
                treedata.RealName = ec.textBoxequipname.Text.Trim();
                treedata.Parent = null;
                treedata.Expanded = true;
                treedata.Selected = false;
                treedata.Type = itemtreedatatype.equip;
                treedata.Template = planitem.Name;
                treedata.Library = planitem.Library;
                treedata.Class = planitem.Class;

                equip_interface v = null;
                try
                {
                    v = treedata.createinstance();
                    if (v != null)
                    {
                        v.setequipname(ec.textBoxequipname.Text.Trim());//send equip name to equip class
                        //注册事件
                        v.logevent += instance_logevent;//register log event
                        v.dataevent += instance_dataevent;//register data event
                        v.stateevent += instance_stateevent;
                        treedata.Name = ec.textBoxequipname.Text.Trim() + "-" + v.state();
                    }
                }
                catch
                {
                    treedata.Name = ec.textBoxequipname.Text.Trim() + "-未知";
                }

                treedata.Tag = v;
                this.m_itemsintree.Add(treedata);
            }
        }

        /// <summary>
        /// Only equip.json changes here. The loaded driver instance and the tree node keep the
        /// template, library and class they were created with.
        /// </summary>
        private void menuitemmodequip_Click(object sender, RoutedEventArgs e)
        {
            if (treeviewequip.SelectedItem == null)
            {
                messforyou m = new messforyou("请选中要修改的设备");
                m.Show();
                return;
            }

            itemtreedata treedataselected = treeviewequip.SelectedItem as itemtreedata;
            mc_equip_configuration ec = new mc_equip_configuration(treedataselected);

            if (ec.ShowDialog() == true)
            {
                JObject equip = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText("equip.json")))
                {
                    equip = (JObject)JToken.ReadFrom(reader);
                }

                mc_equip_configuration.equip_template planitem = (mc_equip_configuration.equip_template)ec.comboBoxtemplate.SelectedItem;
                JObject object_mod = new JObject();
                object_mod.Add("template", planitem.Name);
                object_mod.Add("library", planitem.Library);
                object_mod.Add("class", planitem.Class);
                // The device's data chains stay with it.
                if (equip[treedataselected.RealName]?["output"] != null)
                    object_mod.Add("output", equip[treedataselected.RealName]["output"]);
                // Replaces the whole entry, so any keys other than the three written and "output"
                // are dropped.
                equip[treedataselected.RealName] = object_mod;

                using (StreamWriter sw = new StreamWriter("equip.json"))
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    writer.Formatting = Formatting.Indented;
                    equip.WriteTo(writer);
                }
            }
        }

        /// <summary>
        /// Releases the driver, removes the entry from equip.json, removes the node from the tree
        /// and deletes the device's own configuration file.
        /// </summary>
        private void menuitemdelequip_Click(object sender, RoutedEventArgs e)
        {
            if (treeviewequip.SelectedItem == null)
            {
                messforyou m = new messforyou("请选中要删除的设备");
                m.Show();
                return;
            }

            // ShowDialog returns bool?, so only an explicit false cancels the delete.
            if (new messforme("是否要删除设备？").ShowDialog() == false) return;

            itemtreedata treedataselected = treeviewequip.SelectedItem as itemtreedata;
            if (treedataselected.Tag != null)
                ((equip_interface)treedataselected.Tag).release();

            JObject equip = null;
            using (JsonTextReader reader = new JsonTextReader(File.OpenText("equip.json")))
            {
                equip = (JObject)JToken.ReadFrom(reader);
            }
            equip.Remove(treedataselected.RealName); 
            using (StreamWriter sw = new StreamWriter("equip.json"))
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                writer.Formatting = Formatting.Indented;
                equip.WriteTo(writer);
            }
            m_itemsintree.Remove(treedataselected);

            // The device's configuration file is "<RealName>_configuration.json" in the
            // application base directory.
            string path = AppDomain.CurrentDomain.BaseDirectory + treedataselected.RealName + "_configuration.json";
            if (File.Exists(path)) File.Delete(path);
        }
        /// <summary>
        /// Checks that the selected node is a device with a created instance. It then shows the
        /// driver's configuration window modally and calls updateconfiguration only when the dialog
        /// returns true.
        /// </summary>
        private void menuitemconfigequip_Click(object sender, RoutedEventArgs e)
        {
            if (treeviewequip.SelectedItem == null)
            {
                messforyou m = new messforyou("请选中要配置的设备");
                m.Show();
                return;
            }
            itemtreedata sitem = treeviewequip.SelectedItem as itemtreedata;

            if(sitem.Type!=itemtreedatatype.equip)
            {
                messforyou m = new messforyou("选中的树节点不是设备,无法配置");
                m.Show();
                return; 
            }

            if(sitem.Tag==null)
            {
                messforyou m = new messforyou("该设备没有创建对象,请检查库和类文件是否存在");
                m.Show();
                return;
            }

            Window w=((equip_interface)sitem.Tag).configurationpage();
            if (w.ShowDialog() == true) ((equip_interface)sitem.Tag).updateconfiguration();
        }
        /// <summary>
        /// The driver's control panel is shown modeless; a null window means the driver offers
        /// none.
        /// </summary>
        private void menuitemcontrolpanel_Click(object sender, RoutedEventArgs e)
        {
            if (treeviewequip.SelectedItem == null)
            {
                messforyou m = new messforyou("请选中设备");
                m.Show();
                return;
            }
            itemtreedata sitem = treeviewequip.SelectedItem as itemtreedata;

            if (sitem.Type != itemtreedatatype.equip)
            {
                messforyou m = new messforyou("选中的树节点不是设备");
                m.Show();
                return;
            }

            if (sitem.Tag == null)
            {
                messforyou m = new messforyou("该设备没有创建对象,请检查库和类文件是否存在");
                m.Show();
                return;
            }

            Window w = ((equip_interface)sitem.Tag).controlpanel();
            if (w != null) w.Show();
        }

        /// <summary>
        /// Drivers may raise this on any thread; log marshals the text to the UI thread.
        /// </summary>
        void instance_logevent(string log)
        {
            this.log(log);
        }
        delegate void loginmaindelegate(string log);
        /// <summary>
        /// The newest entry goes on top and the list is cut to 100 entries. Example: with 100
        /// entries, the insert makes 101, and the loop removes index 100, the oldest.
        /// </summary>
        void showloginmain(string log)
        {
            ListBoxItem item = new ListBoxItem();
            item.Content = DateTime.Now.ToString("yyyy年MM月dd日 HH:mm:ss") + "----" + log;

            listboxlog.Items.Insert(0, item);
            int n = listboxlog.Items.Count;
            for (int i = n - 1; i >= 100; i--) listboxlog.Items.RemoveAt(i);
        }

        /// <summary>
        /// Runs on the driver's thread. Chained inputs are fed first, on that same thread, and then
        /// the tile is updated through a blocking Dispatcher.Invoke. The category code picks the
        /// format: 1 shows "null", 2 a bool, 3 and 4 a float or double with three decimals, 5
        /// ToString, 6 hex bytes. Other codes leave the tile unchanged.
        /// </summary>
        void instance_dataevent(string equip, string channel, int category,object value)
        {

            if (m_outputtoequipinput.ContainsKey(equip))
            {
                if (m_outputtoequipinput[equip].ContainsKey(channel))
                {
                    List<equipinput> inputs = m_outputtoequipinput[equip][channel];
                    foreach (equipinput input in inputs)
                    {
                        // Each target receives the same category and boxed value, in the order
                        // given in equip.json.
                        input.equip.input(input.input, category, value);
                    }
                }
            }
            if (m_outputtoshowitem.ContainsKey(equip))
            {
                if (m_outputtoshowitem[equip].ContainsKey(channel))
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        switch (category)
                        {
                            case 1:
                                this.m_outputtoshowitem[equip][channel].textblockshowvalue.Text = "null"; 
                                break;
                            case 2:
                                // The unboxing casts need the exact boxed type, so category 3 must
                                // carry a float, not a double.
                                this.m_outputtoshowitem[equip][channel].textblockshowvalue.Text = ((bool)value).ToString();
                                break;
                            case 3:
                                this.m_outputtoshowitem[equip][channel].textblockshowvalue.Text = ((float)value).ToString("f3");
                                break;
                            case 4:
                                this.m_outputtoshowitem[equip][channel].textblockshowvalue.Text = ((double)value).ToString("f3");
                                break;
                            case 5:
                                this.m_outputtoshowitem[equip][channel].textblockshowvalue.Text = value.ToString();
                                break;
                            case 6:
                                {
                                    // At most eight bytes are shown, each as two hex digits and a
                                    // space. Example: {0x01, 0xAB} gives "01 AB ".
                                    byte[] bs = (byte[])value;
                                    int n = bs.Length;
                                    if(n>8)n=8;
                                    StringBuilder sb = new StringBuilder();
                                    for (int i = 0; i < n; i++) sb.AppendFormat("{0:X2} ", bs[i]);
                                    this.m_outputtoshowitem[equip][channel].textblockshowvalue.Text = sb.ToString();
                                }
                                break;
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Renames the first tree node whose RealName matches to "&lt;equip&gt;-&lt;state&gt;". An
        /// unknown device name is ignored.
        /// </summary>
        private void instance_stateevent(string equip, string state)
        {
            var equipitems = m_itemsintree.Where(i => i.RealName == equip);
            if(equipitems.Any())
            {
                equipitems.First().Name = equip + "-" + state;
            }
        }

        /// <summary>
        /// Stored so that menuitemadddatashowitem_Click can place the new tile where the context
        /// menu was opened.
        /// </summary>
        private void gridshow_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            m_mouserightdownposition.X = e.GetPosition(gridshow).X;
            m_mouserightdownposition.Y = e.GetPosition(gridshow).Y;
        }

        /// <summary>
        /// The dialog result is "showname_equip_output" split on '_'. A name containing an
        /// underscore therefore shifts the fields.
        /// </summary>
        private void menuitemadddatashowitem_Click(object sender, RoutedEventArgs e)
        {
            showitem_text_configuration sc = new showitem_text_configuration(this);
            if (sc.ShowDialog() == true)
            {
                string[] results = ((data_interface)sc).getresult().Split('_');
                string showname = results[0];
                var values = m_showitems.Where(i => i.Key == showname);
                if (values.Any())
                {
                    messforyou m = new messforyou("该显示名称已经存在");
                    m.Show();
                    return;
                }

                showitem_text wt = new showitem_text(this);
                wt.textblockshowname.Text = showname;
                wt.m_equip = results[1];
                wt.m_output = results[2];
                gridshow.Children.Add(wt);

                wt.SetValue(Canvas.LeftProperty, m_mouserightdownposition.X);
                wt.SetValue(Canvas.TopProperty, m_mouserightdownposition.Y);


                // The name was checked above, so this Add cannot hit a duplicate key.
                m_showitems.Add(showname, wt);

                if (!m_outputtoshowitem.ContainsKey(results[1]))
                    m_outputtoshowitem.Add(results[1], new Dictionary<string, showitem_text>());
                // Unlike Initialize, a new tile replaces any earlier tile for the same
                // equip/output pair. The earlier tile stays on the grid but gets no further
                // values.
                if (!m_outputtoshowitem[results[1]].ContainsKey(results[2]))
                    m_outputtoshowitem[results[1]].Add(results[2], wt);
                else
                    m_outputtoshowitem[results[1]][results[2]] = wt;

                JArray show = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText("show.json")))
                {
                    show = (JArray)JToken.ReadFrom(reader);
                }

                JObject object_add = new JObject();
                object_add.Add("showname", showname);
                // Coordinates are stored as strings with one decimal; Initialize parses them back
                // with double.Parse.
                object_add.Add("x", m_mouserightdownposition.X.ToString("f1"));
                object_add.Add("y", m_mouserightdownposition.Y.ToString("f1"));
                object_add.Add("equip", results[1]);
                object_add.Add("output", results[2]);

                show.Add(object_add);

                using (StreamWriter sw = new StreamWriter("show.json"))
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    writer.Formatting = Formatting.Indented;
                    show.WriteTo(writer);
                }
            }
        }

        /// <summary>
        /// Returns the driver of the first node with this RealName. It returns null when no node
        /// matches or when creation failed. It is called from both the UI thread and the plan
        /// thread.
        /// </summary>
        public equip_interface getequipinstance(string equip)
        {
            var equipitems = m_itemsintree.Where(i => i.RealName == equip);
            if (equipitems.Any())
            {
                return (equip_interface)equipitems.First().Tag;
            }
            else return null;
        }

        /// <summary>
        /// Plans are reloaded after the dialog closes, whatever its result.
        /// </summary>
        private void buttonpackconfiguration_Click(object sender, RoutedEventArgs e)
        {
            mc_plan_configuration pc = new mc_plan_configuration(this);
            pc.ShowDialog();

            updateplan();
        }

        /// <summary>
        /// Rebuilds the plan buttons and m_plans from plan.json. Each plan maps integer-string
        /// indexes to steps, which are sorted by index and then filtered in three passes. The
        /// passes drop steps whose device is not loaded, except "虚拟设备", then steps whose condition
        /// index is missing, then steps whose notcondition index is missing. Each pass checks only
        /// against the survivors of the one before. Example: step 1 has an unloaded device, step 2
        /// has condition 1 and step 3 has condition 2. Pass one drops 1, pass two drops 2, and 3
        /// stays because 2 was still present while the pass was checking.
        /// </summary>
        private void updateplan()
        {
            m_plans.Clear();
            wrappanelplan.Children.Clear();

            JObject plan = null;
            using (JsonTextReader reader = new JsonTextReader(File.OpenText("plan.json")))
            {
                plan = (JObject)JToken.ReadFrom(reader);
            }

            foreach (JProperty pp in plan.Properties())
            {
                string planname = pp.Name;
                Button button = new Button();
                button.SetResourceReference(Control.StyleProperty, "ButtonGeneral");
                button.Content = planname;
                button.FontSize = 18;
                // The width grows with the name: 30 pixels per character, so a four-character name
                // gives a 120-pixel button.
                button.Width = planname.Length * 30;
                button.Height = 65;
                button.Margin = new Thickness(5, 0, 5, 0);
                button.Click += new RoutedEventHandler(buttonplan_Click);
                wrappanelplan.Children.Add(button);

                JObject J1 = (JObject)pp.Value;
                if (J1 == null) return;

                List<mc_plan_configuration.planitem> planitems = new List<mc_plan_configuration.planitem>();
                foreach (JProperty v in J1.Properties())
                {
                    mc_plan_configuration.planitem planitem = new mc_plan_configuration.planitem();

                    // Step keys and the condition fields must parse as integers, or int.Parse
                    // throws and the reload stops.
                    planitem.index = int.Parse(v.Name);
                    planitem.condition = int.Parse(((JObject)v.Value)["condition"].ToString());
                    planitem.notcondition = int.Parse(((JObject)v.Value)["notcondition"].ToString());
                    planitem.equip = ((JObject)v.Value)["equip"].ToString();
                    planitem.action = ((JObject)v.Value)["action"].ToString();
                    planitem.actionparameter = ((JObject)v.Value)["actionparameter"].ToString();

                    planitems.Add(planitem);
                }

                planitems = planitems.OrderBy(i=>i.index).ToList();

                // Steps are first collected and then removed, because removing them while
                // enumerating planitems would break the foreach.
                ArrayList array = new ArrayList();

                foreach (var planitem in planitems)
                {
                    if (planitem.equip != "虚拟设备")
                    {
                        equip_interface ei = getequipinstance(planitem.equip);
                        if (ei == null)
                            array.Add(planitem);
                    }
                }
                for (int n = 0; n < array.Count; n++)
                {
                    planitems.Remove((mc_plan_configuration.planitem)array[n]);
                }
                array.Clear();
                foreach (var planitem in planitems)
                {
                    // A condition of 0 means the step has no condition, so it is never dropped
                    // here.
                    if (planitem.condition == 0) continue;

                    var items = planitems.Where(i => i.index == planitem.condition);
                    if (items.Any() == false)
                        array.Add(planitem);
                }
                for (int n = 0; n < array.Count; n++)
                {
                    planitems.Remove((mc_plan_configuration.planitem)array[n]);
                }
                array.Clear();
                foreach (var planitem in planitems)
                {
                    if (planitem.notcondition == 0) continue;

                    var items = planitems.Where(i => i.index == planitem.notcondition);
                    if (items.Any() == false)
                        array.Add(planitem);
                }
                for (int n = 0; n < array.Count; n++)
                {
                    planitems.Remove((mc_plan_configuration.planitem)array[n]);
                }


                m_plans.Add(planname, planitems);
            }
        }

        /// <summary>
        /// With a plan running, clicking that plan's button clears m_playingplan and restores its
        /// style, and the worker stops at its next check. Clicking any other button only logs a
        /// refusal. With no plan running, the click starts the clicked plan on a new thread.
        /// </summary>
        private void buttonplan_Click(object sender, RoutedEventArgs e)
        {
            if (m_playingplan)
            {
                if (m_nowexecutingplan == ((Button)sender).Content.ToString())
                {
                    m_playingplan = false;
                    ((Button)sender).SetResourceReference(Control.StyleProperty, "ButtonGeneral");
                    log("终止执行方案[" + m_nowexecutingplan + "]");
                }
                else log("当前正在执行[" + m_nowexecutingplan + "],无法重启一个执行方案");
            }
            else
            {
                m_playingplan = true;
                m_nowexecutingplan = ((Button)sender).Content.ToString();
                ((Button)sender).SetResourceReference(Control.StyleProperty, "ButtonGeneralExecuting");

                log("开始执行方案[" + m_nowexecutingplan + "]");
                // A new Thread is a foreground thread by default, and Window_Closing refuses to
                // close while m_playingplan is set.
                Thread instance = new Thread(new ThreadStart(this.executingplan));
                instance.Name = "执行方案执行线程开始了";
                instance.Start();     //线程开始执行
            }
        }
        /// <summary>
        /// Dispatcher.Invoke blocks until the entry is inserted, so this can be called from any
        /// thread.
        /// </summary>
        void log(string log)
        {
            this.Dispatcher.Invoke(new loginmaindelegate(showloginmain), log);
        }
        /// <summary>
        /// Runs a plan on the worker thread. A step with condition 0 runs at once. A "虚拟设备"/"跳转"
        /// step jumps to the step whose index is actionparameter, and simply continues when that
        /// index is absent. A step with a condition first waits for the condition step's action to
        /// be accomplished, polling once a second for up to 180 polls. If such a step has a
        /// notcondition, the first poll that finds the condition unmet jumps to the notcondition
        /// step instead.
        /// </summary>
        private void executingplan()
        {
            if (m_plans.ContainsKey(m_nowexecutingplan) == false)
            {
                log("该名称没有对应执行方案内容,无法执行");
                endplan();
                return;
            }

            var planitems = m_plans[m_nowexecutingplan];
            if (planitems == null || planitems.Count() == 0)
            {
                log("执行方案内容为空,无法执行");
                endplan();
                return;
            }

            // Steps run in ascending index order; jumps move i to the target's list position and
            // then back one so the loop's i++ lands on it.
            for (int i = 0; i < planitems.Count(); i++)
            {
                if (m_playingplan == false) break;

                var currentplanitem = planitems[i];

                if (currentplanitem.condition == 0)
                {
                    if (currentplanitem.equip == "虚拟设备" && currentplanitem.action == "跳转")
                    {
                        var jumpitem = planitems.Where(p => p.index == int.Parse(currentplanitem.actionparameter));
                        if (jumpitem.Any())
                        {
                            // Example: with indexes [1, 3, 7], a jump to 7 finds position 2. Then
                            // i becomes 1, and the loop's i++ runs position 2.
                            i = planitems.IndexOf(jumpitem.First()) - 1;
                        }
                    }
                    else
                    {
                        equip_interface ei = getequipinstance(currentplanitem.equip);
                        if (ei == null)
                        {
                            log("设备对象[" + currentplanitem.equip + "]为空,无法执行");
                            continue;
                        }
                        // A step whose device is null is only logged and skipped; the plan goes on
                        // with the next step.
                        ei.action(currentplanitem.action, currentplanitem.actionparameter);
                    }
                }
                else
                {
                    var conditionitem = planitems.Where(p => p.index == currentplanitem.condition);
                    if (conditionitem.Any() == false)
                        log("条件序号[" + currentplanitem.condition + "]不存在,无法判断,继续执行");
                    else
                    {
                        equip_interface ei = null;

                        if (conditionitem.First().equip != "虚拟设备")
                        {
                            ei = getequipinstance(conditionitem.First().equip);
                            if (ei == null)
                            {
                                log("条件设备对象[" + conditionitem.First().equip + "]为空,无法执行");
                                // A condition that names an unloaded device skips the current step
                                // without waiting.
                                continue;
                            }
                        }

                        bool success = false;
                        int n;
                        // n is counted after each one-second sleep, so it equals the seconds
                        // waited. 180 polls is about three minutes.
                        for (n = 0; n < 180; )
                        {
                            if (m_playingplan == false) break;
                            Thread.Sleep(1000);
                            n++;
                            // A condition on "虚拟设备" is only a one-second pause; after it the step
                            // proceeds.
                            if (conditionitem.First().equip == "虚拟设备") break;

                            if (ei.actionaccomplished(conditionitem.First().action, conditionitem.First().actionparameter) == true)
                                break;

                            if (currentplanitem.notcondition > 0)
                            {
                                var notconditionitem = planitems.Where(p => p.index == currentplanitem.notcondition);
                                if (notconditionitem.Any())
                                {
                                    // The jump replaces the current step: success makes the
                                    // continue below skip this step's own action.
                                    i = planitems.IndexOf(notconditionitem.First()) - 1;
                                    success = true;
                                    break;
                                }
                            }
                        }
                        if (success) continue;
                        // A user stop returns without calling endplan, because buttonplan_Click
                        // already cleared the flag and restored the button style.
                        if (m_playingplan == false)
                        {
                            log("终止执行方案执行");
                            return;
                        }
                        else if (n >= 180)
                        {
                            // On timeout the whole plan ends, and endplan resets the flag and the
                            // button style.
                            log("动作执行超时了也没有完成,执行方案退出执行");
                            endplan();
                            return;
                        }

                        if (currentplanitem.equip == "虚拟设备" && currentplanitem.action == "跳转")
                        {
                            var jumpitem = planitems.Where(p => p.index == int.Parse(currentplanitem.actionparameter));
                            if (jumpitem.Any())
                            {
                                i = planitems.IndexOf(jumpitem.First()) - 1;
                            }
                        }
                        else
                        {
                            ei = getequipinstance(currentplanitem.equip);
                            if (ei == null)
                            {
                                log("设备对象[" + currentplanitem.equip + "]为空,无法执行");
                                continue;
                            }
                            ei.action(currentplanitem.action, currentplanitem.actionparameter);
                        }
                    }
                }
            }

            // m_playingplan is still true when the loop ended by running past the last step, and
            // false when a stop broke it.
            if (m_playingplan) log("执行方案[" + m_nowexecutingplan + "]执行完成");
            else log("执行方案[" + m_nowexecutingplan + "]终止执行");
            endplan();
        }

        /// <summary>
        /// Ends a plan run: no plan is playing any more, and the plan button gets its normal style
        /// back.
        /// </summary>
        private void endplan()
        {
            m_playingplan = false;
            // endplan is called from the worker thread, so the button style is restored on the UI
            // thread. The button is found by matching its Content to the plan name.
            this.Dispatcher.Invoke(new Action(() =>
            {
                foreach (UIElement element in wrappanelplan.Children)
                {
                    if (m_nowexecutingplan == ((Button)element).Content.ToString())
                    {
                        ((Button)element).SetResourceReference(Control.StyleProperty, "ButtonGeneral");
                    }
                }
            }));
        }

        /// <summary>
        /// Chains are rebuilt after the dialog closes, whatever its result.
        /// </summary>
        private void buttondatachain_Click(object sender, RoutedEventArgs e)
        {
            mc_showchain_configuration pc = new mc_showchain_configuration(this);
            pc.ShowDialog();
            updatedatachain();
        }

        /// <summary>
        /// Rebuilds m_outputtoequipinput from equip.json. Each device may have an "output" object
        /// that maps a channel name to an array of {equip, input} targets. Targets whose device is
        /// not loaded are skipped. Example: "A": {"output": {"ch1": [{"equip": "B", "input":
        /// "in1"}]}} makes a value from A's ch1 reach B's in1. Devices with no "output" get no
        /// entry.
        /// </summary>
        private void updatedatachain()
        {
            m_outputtoequipinput.Clear();
            JObject equipjobject = null;
            using (JsonTextReader reader = new JsonTextReader(File.OpenText("equip.json")))
            {
                equipjobject = (JObject)JToken.ReadFrom(reader);
            }

            foreach (JProperty equipnode in equipjobject.Properties())
            {
                var output_chain = new Dictionary<string, List<equipinput>>();
                JObject output = (JObject)((JObject)equipnode.Value)["output"];
                if (output == null) continue;


                foreach(JProperty chainnode in output.Properties())
                {
                    var valuelist = new List<equipinput>();

                    JArray inputs = (JArray)chainnode.Value;
                    if (inputs != null)
                    {
                        foreach (JObject input in inputs.Children())
                        {
                            equipinput e = new equipinput();
                            equip_interface equip = getequipinstance(input["equip"].ToString());
                            if (equip == null) continue;
                            e.equip = equip;
                            e.input = input["input"].ToString();

                            valuelist.Add(e);
                        }
                    }

                    // A channel whose targets were all skipped still gets an empty list, so
                    // instance_dataevent finds it and feeds nothing.
                    output_chain.Add(chainnode.Name, valuelist);
                }
                m_outputtoequipinput.Add(equipnode.Name, output_chain);
            }
        }

        /// <summary>
        /// Closing is cancelled while a plan runs. Otherwise every created driver is released and
        /// the tray icon is removed.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (m_playingplan)
            {
                log("当前正在执行方案,请稍后退出");
                e.Cancel = true;
            }
            else
            {
                foreach (var item in m_itemsintree)
                {
                    if (item.Tag != null)
                    {
                        equip_interface ei = (equip_interface)item.Tag;
                        ei.release();
                    }
                }
                notifyIcon.Dispose();
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is no longer down; the catch ignores that.
                this.DragMove();
            }
            catch { }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Minimizes to the tray: the window is hidden and dropped from the taskbar until the tray
        /// icon is double-clicked.
        /// </summary>
        private void imageMini_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.ShowInTaskbar = false;
            this.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Restores the window from the tray; it is called by the tray icon's double-click handler.
        /// </summary>
        private void Show(object sender, EventArgs e)
        {
            this.Visibility = Visibility.Visible;
            this.ShowInTaskbar = true;
            this.Activate();
        }
        /// <summary>
        /// Counts title-bar presses; a 300 ms timer set on each press resets it to 0.
        /// </summary>
        int m_countformousedoubleclick=0;
        /// <summary>
        /// Each press adds one to the count and starts a fresh 300 ms timer. An even count toggles
        /// between maximized and normal. Example: two presses 200 ms apart give a count of 2, so
        /// the window toggles and the count goes back to 0. With 400 ms between them, the first
        /// timer resets the count to 0 first, so the second press counts as 1.
        /// </summary>
        private void gridtitle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            m_countformousedoubleclick++;

            var timer = new DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 0, 0, 300);
            timer.Tick += delegate (object s, EventArgs e1)
            {
                timer.IsEnabled = false;
                m_countformousedoubleclick = 0;
            };
            timer.IsEnabled = true;

            if (m_countformousedoubleclick%2==0)
            {
                timer.IsEnabled = false;
                m_countformousedoubleclick = 0;
                this.WindowState = this.WindowState == System.Windows.WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }
        }
    }
}
