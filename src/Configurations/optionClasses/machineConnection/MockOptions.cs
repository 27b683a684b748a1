/*
 * Mock client settings: a map from node id to a type name, which the constructor fills with three
 * entries.
 */
namespace valdano.Configurations.optionClasses.machineConnection;

public class MockOptions
{
    public Dictionary<string, string> SpecialMockedNodeIds { get; set; } = new();

    public MockOptions()
    {
        SpecialMockedNodeIds.Add("plc/DB100.DBB1", "int");
        SpecialMockedNodeIds.Add("plc/DB800.DBX1.1", "bool");
        SpecialMockedNodeIds.Add("plc/DB799.dbb130:STRING", "string");
    }
}
