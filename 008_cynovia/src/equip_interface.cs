using cynovia;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace cynovia
{
    /// <summary>
    /// Contract an instrument plug-in exposes to the host: named actions, inputs, outputs,
    /// configuration and control windows, and events for logs, data, panel values and state.
    /// </summary>
    public interface equip_interface
    {
        event definedelegate.logdelegate logevent; //记录信息到日志
        event definedelegate.datadelegate dataevent; //put channel data to open/user result
        event definedelegate.controlpaneldelegate controlpanelevent; //put controlpanel data to main program
        event definedelegate.statedelegate stateevent; //report the device state to main program

        void setequipname(string equipname); //set equip's name
        List<string> actions();
        /// <summary>
        /// Tells the host whether the named action takes a parameter.
        /// </summary>
        bool actionhasparameter(string actionname);
        Window actionparameterpage(string actionname);
        Window configurationpage();
        void updateconfiguration();
        bool action(string actionname, string actionparameter); //testsystem ask plugin to start or stop something
        bool actionaccomplished(string actionname, string actionparameter);
        Window controlpanel();
        List<string> inputs();
        List<string> outputs();
        void input(string inputname,int category,object value);
        string state();
        void release();
    }
}
