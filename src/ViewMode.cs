using System.Security.Cryptography;
using System.Windows.Forms;
using System.Windows.Automation;
namespace AddressFiltering { internal enum ViewMode { Passthrough, Discovery, PortRequest } }
