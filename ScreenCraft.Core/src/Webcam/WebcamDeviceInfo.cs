namespace ScreenCraft.Core.Webcam;

/// <summary>
/// Perangkat webcam: <c>Id</c> dipakai untuk membuka perangkat, <c>Name</c> untuk tampilan.
/// </summary>
public sealed record WebcamDeviceInfo(string Id, string Name)
{
    /// <summary>
    /// ToString returns the display name, so the record can be bound directly into lists.
    /// </summary>
    public override string ToString() => Name;
}
