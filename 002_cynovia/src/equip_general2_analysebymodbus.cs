/*
 * Decodes Modbus function-3 response frames, passed in as byte arrays, into named numeric outputs,
 * using a per-equipment JSON configuration. setequipname stores the name and loads
 * "<name>_configuration.json", which sets the slave address, the ordered outputs with their
 * register counts and categories, and the total register count. input checks the address, function
 * code and minimum length, then walks the data bytes from offset 3 in configuration order and
 * raises dataevent once per decoded output. The configuration must be loaded before input yields
 * anything, because a zero address makes input return at once. updateconfiguration reloads it, and
 * actions are empty and always report done.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace cynovia
{
    public class equip_general2_analysebymodbus : equip_interface
    {
        public event definedelegate.logdelegate logevent;
        /// <summary>
        /// Also prefixes the configuration file name.
        /// </summary>
        private string m_equipname = null;
        /// <summary>
        /// Slave address compared with byte 0 of each frame; it stays 0 until a configuration is
        /// read, which blocks input.
        /// </summary>
        private int m_equipnumber = 0;
        /// <summary>
        /// Sum of registernum over all outputs; it fixes the minimum frame length.
        /// </summary>
        private int m_registernumber = 0;
        /// <summary>
        /// Order matters: outputs are decoded from the frame in exactly this sequence.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<equip_general2_analysebymodbus_configuration.output> m_outputs = new System.Collections.ObjectModel.ObservableCollection<equip_general2_analysebymodbus_configuration.output>();
        public event definedelegate.datadelegate dataevent;
        public event definedelegate.controlpaneldelegate controlpanelevent;
        public event definedelegate.statedelegate stateevent;

        //设定设备名，通常用于同时启用多个设备，且设备功能相同的情况，目的在于标识设备
        public void setequipname(string equipname)
        {
            m_equipname = equipname;
            // The configuration is loaded here, so the name must be set before inputs, outputs or
            // input give configured results.
            readconfigurationfromlocalfile();
        }

        //返回可执行动作，用于该设备与其他设备联动
        public List<string> actions()
        {
            return new List<string>();
        }

        //特定动作是否需要具体的参数
        public bool actionhasparameter(string actionname)
        {
            return false;
        }

        //返回动作参数界面
        public Window actionparameterpage(string actionname)
        {
            return null;
        }

        //返回设备配置页面
        public Window configurationpage()
        {
            return new equip_general2_analysebymodbus_configuration(m_equipname);
        }

        //更新设备配置信息
        public void updateconfiguration()
        {
            try
            {
                // Success is logged only when the file was read; a failed read logs its own error.
                if (readconfigurationfromlocalfile() && logevent != null)
                    logevent(m_equipname + "更新配置成功");
            }
            catch (Exception ex)
            {
                if (logevent != null)
                    logevent(ex.Message.ToString());
            }
        }

        //读取配置文件
        private bool readconfigurationfromlocalfile()
        {
            try
            {
                JObject configurationobject = null;
                // A missing or unreadable file throws, is logged below, and makes the method
                // return false with the previous settings kept.
                using (Newtonsoft.Json.JsonTextReader jsonreader = new Newtonsoft.Json.JsonTextReader(System.IO.File.OpenText(m_equipname + "_configuration.json")))
                {
                    configurationobject = (JObject)Newtonsoft.Json.Linq.JToken.ReadFrom(jsonreader);
                }
                if (configurationobject != null)
                {
                    // A missing key makes the indexer yield null and ToString throw, so a failure
                    // part way leaves earlier values already replaced.
                    m_equipnumber = int.Parse(configurationobject["equipnumber"].ToString());

                    m_outputs.Clear();
                    int outputnum = int.Parse(configurationobject["outputnum"].ToString());
                    // Keys are numbered from 1, for example outputname1, outputregisternum1 and
                    // outputcategory1.
                    for (int i = 1; i <= outputnum; i++)
                    {
                        equip_general2_analysebymodbus_configuration.output op = new equip_general2_analysebymodbus_configuration.output();
                        op.outputname = (configurationobject["outputname" + i].ToString());
                        op.registernum = configurationobject["outputregisternum" + i].ToString();
                        op.category = configurationobject["outputcategory" + i].ToString();
                        m_outputs.Add(op);
                    }

                    // Reset before summing so a reload does not add to the old total; outputs of
                    // 1, 2 and 2 registers give 5.
                    m_registernumber = 0;

                    foreach (equip_general2_analysebymodbus_configuration.output op in m_outputs)
                    {
                        m_registernumber += int.Parse(op.registernum);
                    }


                }
            }
            catch (Exception ex)
            {
                if (logevent != null)
                    logevent(ex.Message.ToString());
                return false;
            }
            return true;
        }

        //执行动作
        public bool action(string actionname, string actionparameter)
        {
            return true;
        }

        //判断当前动作是否已执行完毕
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            return true;
        }

        //返回控制界面
        public Window controlpanel()
        {
            return new equip_general2_analysebymodbus_controlpanel(this);
        }

        //返回输入数据名，用于接受其他设备输出
        public List<string> inputs()
        {
            // The only input, and the only name input accepts.
            return new List<string>() { "源数据" };
        }

        //返回输出数据名，用于输出数据给其他设备
        public List<string> outputs()
        {
            List<string> outputname = new List<string>();
            foreach (equip_general2_analysebymodbus_configuration.output op in m_outputs)
                outputname.Add(op.outputname);

            return outputname;
        }

        //输入数据接口，用于接受其他设备的输出
        public void input(string inputname, int category, object value)
        {
            if (inputname != "源数据") return;
            // Only category 6 is accepted; the value is then cast to byte[].
            if (category != 6) return;

            if (m_equipnumber <= 0) return;

            byte[] v = (byte[])value;

            // Address, function code and byte count, then two bytes per register, then two
            // trailing bytes that are not read; 5 registers need 15 bytes, and longer arrays are
            // accepted.
            int bytenum = m_registernumber * 2 + 5;
            if (v.Length < bytenum) return;

            // Frames from another address or with another function code are ignored without
            // logging.
            if (v[0] == m_equipnumber && v[1] == 3)
            {
                // Skips the address, function code and byte count.
                int startindex = 3;
                for (int i = 0; i < m_outputs.Count(); i++)
                {
                    if (int.Parse(m_outputs[i].registernum) == 1)
                    {
                        // Big-endian unsigned 16-bit value: bytes 0x01 0x2C give 300.
                        double num = (v[startindex] << 8) + v[startindex + 1];
                        if (dataevent != null)
                        {
                            // Every output is reported with category 4 and a double value.
                            dataevent(m_equipname, m_outputs[i].outputname, 4, num);
                        }
                        startindex += 2;
                    }
                    else if (int.Parse(m_outputs[i].registernum) == 2)
                    {
                        if (m_outputs[i].category == "float")
                        {
                            int s1 = (v[startindex] << 8) + v[startindex + 1];
                            int s2 = (v[startindex + 2] << 8) + v[startindex + 3];

                            // s11 is the sign bit, s111 the exponent and s222 the top 7 fraction
                            // bits. For example, 0x3F80 0x0000 gives sign 0, exponent 127 and
                            // fraction 0, which is 1.0. Exponent 0 holds zero and the denormals, which
                            // take 2^-126 and no leading 1.
                            int s11 = s1 / 32768;
                            int s22 = s1 % 32768;
                            int s111 = s22 / 128;
                            int s222 = s22 % 128;
                            // The 23 fraction bits divided by 2^23, giving a value in [0, 1).
                            float s1111 = (s222 * 65536 + s2) / 8388608f;
                            double num = (float)Math.Pow(-1, s11) * (float)Math.Pow(2, (s111 == 0 ? -126 : s111 - 127)) * (s1111 + (s111 == 0 ? 0 : 1));

                            if (dataevent != null)
                            {
                                dataevent(m_equipname, m_outputs[i].outputname, 4, num);
                            }
                        }
                        else if (m_outputs[i].category == "int" || m_outputs[i].category == "add")
                        {
                            // The second register is the high word: bytes 00 01 00 02 give
                            // 2*65536+1 = 131073, and a top byte of 0x80 or more makes the int sum
                            // negative.
                            double num = (v[startindex + 2] << 24) + (v[startindex + 3] << 16) + (v[startindex] << 8) + (v[startindex + 1]);

                            if (dataevent != null)
                            {
                                dataevent(m_equipname, m_outputs[i].outputname, 4, num);
                            }
                        }
                        // Two-register outputs always consume 4 bytes, so an unrecognized category
                        // raises no event but keeps later outputs aligned.
                        startindex += 4;
                    }
                }
            }
        }

        //设备状态
        public string state()
        {
            // Fixed text whatever the frames or configuration.
            return "正常";
        }

        //释放
        public void release()
        {

        }




    }
}
