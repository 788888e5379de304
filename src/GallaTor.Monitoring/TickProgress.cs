namespace GallaTor.Monitoring;

/// <summary>
/// Called as a long operation advances, with the percentage done.
/// </summary>
public delegate void TickProgress(int percent);
