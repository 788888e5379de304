namespace GallaTor.Hosting;

/// <summary>
/// Marks a class as settings that an application loads.
/// </summary>
public interface IApplicationSettings {
}
