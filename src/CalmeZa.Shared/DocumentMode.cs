/// <summary>
/// Picks one of two document modes: Wydania (0) or Przyjecia (1).
/// </summary>
public enum DocumentMode
{
    Wydania = 0,
    Przyjecia = 1
}
