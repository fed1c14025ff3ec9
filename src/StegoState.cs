namespace JPOGStegosaurus;

/// <summary>
/// The behaviour state indexes. Chase must stay 2: StegoIrritationHelper refuses increases at
/// index 2.
/// </summary>
internal enum StegoState
{
    Roaming,
    Idle,
    Chase
}
