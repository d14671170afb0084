/*
 * Decodes numbers out of raw byte frames by the rules in the JSON file named after the device. The
 * file gives a header byte pattern, an offset and an ordered list of outputs, each with a byte
 * width of 2 or 4 and an encoding. The file is loaded by setequipname and again by
 * updateconfiguration. input takes a byte array and finds the first match of the header. It then
 * walks the outputs in order from that point, raising dataevent with category 4 and a double for
 * each value it decodes. The class has no actions, holds nothing to release and always reports the
 * same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.IO;
using System.Net.Sockets;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using cynovia;



namespace cynovia
{
    public class equip_general2_analysebyprotocol : equip_interface
    {
        public event definedelegate.logdelegate logevent = null;
        public event definedelegate.datadelegate dataevent = null;
        public event definedelegate.controlpaneldelegate controlpanelevent = null;
        public event definedelegate.statedelegate stateevent = null;
        /// <summary>
        /// The name must be set first, because it picks the configuration file that is loaded here;
        /// a read failure goes to logevent, so a handler subscribed after this call will not see
        /// it.
        /// </summary>
        public void setequipname(string equipname)
        {
            m_equipname = equipname;
            readconfigurationfromlocalfile();
        }
        /// <summary>
        /// No actions are offered, so action and actionaccomplished always return true.
        /// </summary>
        public List<string> actions()
        {
            List<string> actions = new List<string>();
            return actions;
        }
        public bool actionhasparameter(string actionname)
        {
            return false;
        }
        public Window actionparameterpage(string actionname)
        {
            return null;
        }
        /// <summary>
        /// This object picks up new settings only when updateconfiguration or setequipname reads
        /// the file again.
        /// </summary>
        public Window configurationpage()
        {
            return new equip_general2_analysebyprotocol_configuration(m_equipname);
        }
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
        /// <summary>
        /// Expects the keys head (a hex string), dataindex and outputnum, then outputnameK,
        /// outputdatanumK and outputcategoryK for K from 1 to outputnum; a missing key or a bad
        /// number throws, is logged, and returns false, after any fields already assigned have been
        /// replaced.
        /// </summary>
        private bool readconfigurationfromlocalfile()//从本地文件读取配置
        {
            try
            {
                JObject jo = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    jo = (JObject)JToken.ReadFrom(reader);//使用这个方式，可以读取任意的配置文件。如果实在无法读取，可以读取字符串，然后在进行转换
                }
                if (jo != null)
                {
                    m_head = communicationtool.stringtohexbyte(jo["head"].ToString());
                    m_dataindex = int.Parse(jo["dataindex"].ToString());
                    // Cleared before reloading so that repeated updates replace the list instead
                    // of appending to it.
                    m_outputs.Clear();
                    // With outputnum 2, the keys outputname1 and outputname2 are read, along with
                    // their width and category keys.
                    for (int i = int.Parse(jo["outputnum"].ToString()), k = 1; k <= i; k++)
                    {
                        equip_general2_analysebyprotocol_configuration.output outputrow = new equip_general2_analysebyprotocol_configuration.output();
                        outputrow.outputname = jo["outputname" + k].ToString();
                        outputrow.datarnum = jo["outputdatanum" + k].ToString();
                        outputrow.category=jo["outputcategory"+k].ToString();

                        m_outputs.Add(outputrow);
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
        public bool action(string actionname, string actionparameter)
        {
                return true;
        }
        public bool actionaccomplished(string actionname, string actionparameter)
        {
                return true;
        }
        public Window controlpanel()
        {
            return new equip_general2_analysebyprotocol_controlpanel(this);
        }
        #region 额外生成
        private string m_equipname=null;

	/// <summary>
	/// An empty header means no search is done, and decoding starts at m_dataindex in every frame.
	/// </summary>
	private byte[] m_head=new byte[0];
	private int m_dataindex=0;
        /// <summary>
        /// The list order is the byte order of the frame, because each output starts where the
        /// previous one ended.
        /// </summary>
        private ObservableCollection<equip_general2_analysebyprotocol_configuration.output> m_outputs = new ObservableCollection<equip_general2_analysebyprotocol_configuration.output>();

        /// <summary>
        /// The single input name must match the string checked in input.
        /// </summary>
        public List<string>inputs()
        {
            return new List<string>(new string[1]{"源数据"});
        }
        public List<string> outputs()
        {
            List<string> outputs = new List<string>();
            foreach (equip_general2_analysebyprotocol_configuration.output row in m_outputs)
                outputs.Add(row.outputname);
            return outputs;
        }
        /// <summary>
        /// Only category 6 is handled, and its value must be a byte array; any other type makes the
        /// cast throw, and a null value throws on Length.
        /// </summary>
        public void input(string inputname, int category, object value)
        {
            if (inputname != "源数据")
                return;
            if (category != 6)
                return;
            byte[] buffer = (byte[])value;
            if (buffer.Length == 0)
                return;
            bool head = false;
            int  index = 0;
            if (m_head.Length == 0)
            {
                index=m_dataindex;
                head=true;
            }
            else
                {
                    // The bound keeps the whole header inside the buffer: with a 10-byte buffer
                    // and a 3-byte header, i runs from 0 to 7, and a buffer shorter than the
                    // header finds no match.
                    for (int i = 0; i < buffer.Length - (m_head.Length - 1); i++)
                    {
                        int j = 0;
                        for (; j < m_head.Length; j++)
                        {
                            if (buffer[i + j] != m_head[j])
                            {
                                break;
                            }
                        }
                        if (j >= m_head.Length)
                        {
                            index = i;
                            head = true;
                            break;
                        }
                    }
		// The offset counts from the start of the header, not from its end: a header found at 4
		// with dataindex 3 starts decoding at 7.
		index+=m_dataindex;
            }
            if(head==false)
                        return;
	    // index moves by the output's width even when the category is not recognized or the bytes
	    // run out, so later outputs keep their positions.
	    for(int i=0;i<m_outputs.Count();i++)
	    {
                // int.Parse throws on a non-numeric width, and that exception is not caught here;
                // widths other than 2 and 4 are skipped without moving index.
                if(int.Parse(m_outputs[i].datarnum)==2)
		{
		    // Big-endian 7-bit groups: bytes 0x01 0x05 give (1<<7)+5 = 133.
		    if(m_outputs[i].category=="add7"&&index+1<buffer.Length)
                    {
                        double number=(buffer[index]<<7)+buffer[index+1];
                        if(dataevent!=null)
                            dataevent(m_equipname,m_outputs[i].outputname,4,number);
                    }
		    if(m_outputs[i].category=="add8"&&index+1<buffer.Length)
                    {
                        // Big-endian 8-bit: bytes 0x01 0x05 give 256+5 = 261.
                        double number=(buffer[index]<<8)+buffer[index+1];
                        if(dataevent!=null)
                            dataevent(m_equipname,m_outputs[i].outputname,4,number);
                    }
		    else if(m_outputs[i].category=="short"&&index+1<buffer.Length)
                    {
                        // BitConverter reads in the machine's byte order; on a little-endian
                        // machine, bytes 0x05 0x01 give 261, in the signed 16-bit range.
                        double number=System.BitConverter.ToInt16(buffer,index);
                        if(dataevent!=null)
                            dataevent(m_equipname,m_outputs[i].outputname,4,number);
                    }
		    index+=2;
		}
	    	else if(int.Parse(m_outputs[i].datarnum)==4)
		{
	            if(m_outputs[i].category=="add7"&&index+3<buffer.Length)
                    {
                        // Little-endian 7-bit groups, lowest group first: bytes 0,1,0,0 give 128.
                        double number=(buffer[index+3]<<21)+(buffer[index+2]<<14)+(buffer[index+1]<<7)+buffer[index];
                        if(dataevent!=null)
                            dataevent(m_equipname,m_outputs[i].outputname,4,number);
                    }
		    if(m_outputs[i].category=="add8"&&index+3<buffer.Length)
                    {
                        // Little-endian 8-bit: bytes 0x01 0x02 0 0 give 1+512 = 513; the sum is an
                        // int, so a top byte of 0x80 or more gives a negative value.
                        double number=(buffer[index+3]<<24)+(buffer[index+2]<<16)+(buffer[index+1]<<8)+buffer[index];
                        if(dataevent!=null)
                            dataevent(m_equipname,m_outputs[i].outputname,4,number);
                    }
		    else if(m_outputs[i].category=="float"&&index+3<buffer.Length)
                    {
                        // Reads four bytes as an IEEE single in machine byte order, widened to
                        // double.
                        double number=System.BitConverter.ToSingle(buffer,index);
                        if(dataevent!=null)
                            dataevent(m_equipname,m_outputs[i].outputname,4,number);
                    }
		    else if(m_outputs[i].category=="int"&&index+3<buffer.Length)
                    {
                        double number=System.BitConverter.ToInt32(buffer,index);
                        if(dataevent!=null)
                            dataevent(m_equipname,m_outputs[i].outputname,4,number);
                    }
		    index+=4;
		}
	    }
        }
        /// <summary>
        /// The state is a constant and does not depend on the configuration or on the input.
        /// </summary>
        public string state()
        {
            return "正常";
        }
        /// <summary>
        /// Nothing to release, because no socket, thread or file stays open.
        /// </summary>
        public void release()
        {
        }
        #endregion

    }
}
