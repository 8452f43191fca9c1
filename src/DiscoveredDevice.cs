/*
 * Holds a discovered peer's remote and local IPv4 addresses and MAC for display.
 */
namespace AddressFiltering {
    internal sealed class DiscoveredDevice {
        public string RemoteAddress; // peer IPv4
        public string LocalAddress; // local source IPv4
        public string MacAddress; // MAC
        /// <summary>
        /// A null or empty MAC shows placeholder text.
        /// </summary>
        public override string ToString() { return RemoteAddress + App.Text.StringTable.GetText375() + (string.IsNullOrEmpty(MacAddress)?App.Text.StringTable.GetText376():MacAddress) + App.Text.StringTable.GetText377() + LocalAddress; }
    }
}
