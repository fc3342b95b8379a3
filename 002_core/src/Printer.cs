/*
 * Property bag describing one printer: its name, whether it is networked or the default, and its
 * status text, message and good flag.
 */
using System.CodeDom.Compiler;
using System.Management;
namespace core.Printers {
    class Printer {
        public string name { get; set; }
        public bool isNetwork { get; set; }
        public bool isDefault { get; set; }
        public string status { get; set; }
        public string statusMessage { get; set; }
        public bool goodStatus { get; set; }

        public Printer() {}
    }
}
