/*
 * Plain holder of a display name, a string value and a node id, implementing IMonitoredItem.
 */
namespace valdano.clients;

public class MonitoredItem : IMonitoredItem
{
    public string DisplayName { get; set; }
    public string Value { get; set; }
    public string NodeId { get; set; }
}
