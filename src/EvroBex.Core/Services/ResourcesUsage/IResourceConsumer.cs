/*
 * Declares a settable id, name and path that describe one resource consumer.
 */
namespace EvroBex.Core.Services.ResourcesUsage
{
    public interface IResourceConsumer
    {
        int Id { get; set; }
        string Name { get; set; }
        string Path { get; set; }
    }
}
