namespace ScreenCraft.Core.Composition;

/// <summary>Tombol mouse yang diklik; menentukan warna ripple klik.</summary>
public enum MouseButtonKind
{
    Left,
    Right,
}
