namespace JPOGStegosaurus;

/// <summary>
/// The behaviour state indexes.
/// </summary>
internal enum StegoState
{
    Roaming,
    Idle,
    Chase
}
