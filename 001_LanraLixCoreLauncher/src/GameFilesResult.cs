namespace LanraLix.Core.Launcher;

/// <summary>
/// Resultado de validación/descarga de archivos del juego.
/// </summary>
public sealed record GameFilesResult(
    bool Success,
    int Downloaded,
    int Skipped,
    int Failed,
    string Message);
