/*
 * Holds the Alt, left and right Menu, right Control and both Windows key codes in one shared,
 * static and modifiable list.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace RenbeLor.KioskApp.Constants
{
    public static class Blocked
    {
        public static List<Keys> Keys { get; } = new List<Keys>()
        {
            System.Windows.Forms.Keys.LMenu,
            System.Windows.Forms.Keys.RMenu,
            System.Windows.Forms.Keys.Alt,
            System.Windows.Forms.Keys.RControlKey,
            System.Windows.Forms.Keys.LWin,
            System.Windows.Forms.Keys.RWin
        };
    }
}
