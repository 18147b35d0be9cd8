/*
 * Holds one mesh device description as strings, plus a parsed firmware version and two UI-state
 * fields that are set when it is built.
 */
using System;
using System.Net.Sockets;
using AVEbusSharp;

namespace lantatec_ios.ServiceClasses
{
    public class IoTDevice
    {
        public string Mesh { get; set; }
        public string Dev { get; set; }
        public string Name { get; set; }
        public string Addr { get; set; }
        public string Mac { get; set; }
        public string Type { get; set; }
        public string Uabc { get; set; }
        public string Uid { get; set; }
        public string Alive { get; set; }
        public int FwVer { get; set; }

        public bool Selected { get; set; }


        public int ConfigureStatus { get; set; }

        /// <summary>
        /// fwVer is read as hexadecimal, so "1A" gives 26; a non-hex string throws FormatException,
        /// and null gives 0. Selected starts false only when mesh is exactly "N", and
        /// ConfigureStatus always starts at 2.
        /// </summary>
        public IoTDevice(string mesh, string dev, string name, string addr, string mac, string type, string uabc,
         string uid, string alive, string fwVer)
        {
            Mesh = mesh;
            Dev = dev;
            Name = name;
            Addr = addr;
            Mac = mac;
            Type = type;
            Uabc = uabc;
            Uid = uid;
            Alive = alive;
            FwVer = Convert.ToInt32(fwVer, 16);
            Selected = Mesh != "N";
            ConfigureStatus = 2;
        }
    }
}
