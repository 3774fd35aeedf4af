// Stand-in for the diagnostics host's plug-in framework: the attributes by which the host finds a
// plug-in class and its diagnostic method, and the host handed to a plug-in's constructor.

namespace Torritix.Client.Framework.Classes
{
    /// <summary>
    /// Marks the class that the host loads as a plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Version { get; set; }
        public string Description { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Marks the method that the host calls to run the plug-in's diagnostic.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DiagnosticMethodAttribute : Attribute
    {
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The host that loads a plug-in.
    /// </summary>
    public interface IAgent
    {
    }
}
