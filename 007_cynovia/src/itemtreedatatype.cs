/*
 * Defines a two-member enum whose values are equip (0) and show (1).
 */
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Forms;

namespace cynovia
{
    public enum itemtreedatatype
    {
        equip, show
    }
}
