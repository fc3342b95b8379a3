/*
 * Gives IPC clients access to the printers WMI reports through Win32_Printer: it lists them as
 * JSON, sets the default printer by name, and opens the Windows add-printer wizard. getPrinters
 * reads the name, PrinterState, default flag and network flag of each printer. It marks the state
 * good or bad from a fixed set of codes and turns it into text through getPrinterStatusMessage.
 * setDefaultPrinter runs the same query again and calls SetDefaultPrinter on the first printer
 * whose name matches.
 */
using System;
using System.Collections.Generic;

using System.Management;
using System.Diagnostics;
using System.Text.Json;

namespace core.Printers
{
    static class Printers
    {
        public static void registerMessages()
        {
            // Replies with a JSON array of Printer objects, one for each Win32_Printer instance,
            // in the order WMI returns them.
            IPCConnection.getConnection().On<string>("get-printers", () => {
                return JsonSerializer.Serialize(getPrinters());
            });
            // The name must match a printer's Name exactly, including case; if no printer matches,
            // nothing happens and no error is reported.
            IPCConnection.getConnection().On<string>("set-default-printer", (printerName) => {
                setDefaultPrinter(printerName);
            });
            // Only starts the wizard process and does not wait for it to finish, so a new printer
            // shows up only in a later get-printers call.
            IPCConnection.getConnection().On("start-add-printer", () => {
                startAddPrinter();
            });     
        }
        /** Use to get the state of the printer
         * {
         * "0" : "Idle"
         * "1" : "Paused"
         * "2" : "Error"
         * "3" : "Pending Deletion"
         * "4" : "Paper Jam"
         * "5" : "Paper Out"
         * "6" : "Manual Feed"
         * "7" : "Paper Problem"
         * "8" : "Offline"
         * "9" : "I/O Active"
         * "10" : "Busy"
         * "11" : "Printing"
         * "12" : "Output Bin Full"
         * "13" : "Printer Not Available"
         * "14" : "Waiting"
         * "15" : "Processing"
         * "16" : "Initializing"
         * "17" : "Warming Up"
         * "18" : "Toner Low"
         * "19" : "No Toner"
         * "20" : "Page Punt"
         * "21" : "User Intervention Required"
         * "22" : "Out of Memory"
         * "23" : "Door Open"
         * "24" : "Server Unknown"
         * "25" : "Power Save"
         * }
         */
       
        private static string getPrinterStatusMessage(string statusCode)
        {
            // Codes arrive as decimal strings because getPrinters calls ToString on PrinterState;
            // a code outside 0 to 25 maps to "Undefined".
            switch(statusCode)
            {
                case "0":
                    return "Idle";
                case "1":
                    return "Paused";
                case "2":
                    return "Error";
                case "3":
                    return "Pending Deletion";
                case "4":
                    return "Paper Jam";
                case "5":
                    return "Paper Out";
                case "6":
                    return "Manual Feed";
                case "7":
                    return "Paper Problem";
                case "8":
                    return "Offline";
                case "9":
                    return "I/O Active";
                case "10":
                    return "Busy";
                case "11":
                    return "Printing";
                case "12":
                    return "Output Bin Full";
                case "13":
                    return "Printer Not Available";
                case "14":
                    return "Waiting";
                case "15":
                    return "Processing";
                case "16":
                    return "Initializing";
                case "17":
                    return "Warming Up";
                case "18":
                    return "Toner Low";
                case "19":
                    return "No Toner";
                case "20":
                    return "Page Punt";
                case "21":
                    return "User Intervention Required";
                case "22":
                    return "Out of Memory";
                case "23":
                    return "Door Open";
                case "24":
                    return "Server Unknown";
                case "25":
                    return "Power Save";
                default:
                    return "Undefined";
            }
        }
        private static List<Printer> getPrinters()
        {
            Logger.Log("- Begin Getting Printers");
            List<Printer> printerList = new List<Printer>();
            ManagementObjectSearcher printers = new ManagementObjectSearcher("SELECT * from Win32_Printer");
            foreach (ManagementObject printer in printers.Get())
            {
                Printer temp = new Printer();
                // A null Name or PrinterState would throw here and end the whole listing, because
                // ToString is called directly on the returned value.
                temp.name = printer.GetPropertyValue("Name").ToString();
                temp.status = printer.GetPropertyValue("PrinterState").ToString();
                // A missing or non-boolean value becomes null through the as bool? cast, and
                // GetValueOrDefault turns that into false.
                temp.isDefault = (printer.GetPropertyValue("Default") as bool?).GetValueOrDefault();
                temp.isNetwork = (printer.GetPropertyValue("Network") as bool?).GetValueOrDefault();
                // good states are
                /* 0: Idle
                 * 1: Paused
                 * 3: Pending Deletion
                 * 10: Busy
                 * 11: Printing
                 * 14: Waiting
                 * 15: Processing
                 * 16: Initializing
                 * 17: Warming Up
                 * 25: Power Save
                 * everything else is a error
                 */
                if (temp.status == "0" || temp.status == "1" || temp.status == "3" || temp.status == "10" || temp.status == "11" || temp.status == "14" || temp.status == "15" || temp.status == "16" || temp.status == "17" || temp.status == "25")
                {
                    // For example, code "4" (Paper Jam) or any code not in the list, including
                    // ones that map to "Undefined", gives goodStatus false.
                    temp.goodStatus = true;
                }
                else
                {
                    temp.goodStatus = false;
                }
                // The text comes from the same code string, so goodStatus and statusMessage always
                // describe the same state.
                temp.statusMessage = getPrinterStatusMessage(temp.status);

                printerList.Add(temp);
            }
            return printerList;
        }
        private static void setDefaultPrinter(string printerName)
        {
            ManagementObjectSearcher searching = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");
            foreach (ManagementObject printer in searching.Get())
            {
                // The comparison is ordinal and case-sensitive, and the loop stops at the first
                // match, so only one printer is ever changed.
                if (printer["name"].ToString() == printerName.ToString())
                {
                    printer.InvokeMethod("SetDefaultPrinter", new object[] { printerName });
                    break;
                }
            }
        }
        private static void startAddPrinter()
        {
            // The /il switch of PrintUIEntry opens the add-printer wizard, and rundll32 loads
            // printui.dll to run it.
            string arg = "printui.dll,PrintUIEntry /il";
            Process.Start("rundll32", arg);
        }
    }
}
