/*
 * Lets a worker set their own recovery PIN. The static Validar trims both entries and returns the
 * message for the first rule broken, or null when the PIN is acceptable. The save command shows
 * that message and stops, or else stores the trimmed PIN through the repository and raises
 * Guardado.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.Data;

namespace Taller.App.ViewModels;

/// <summary>
/// El propio trabajador fija su PIN de recuperación.
/// </summary>
public partial class PinRecuperacionViewModel(UsuarioRepository usuarioRepo, int usuarioId, string nombreUsuario) : ObservableObject
{
    private readonly UsuarioRepository _usuarioRepo = usuarioRepo;
    private readonly int _usuarioId = usuarioId;

    public string NombreUsuario { get; } = nombreUsuario;

    [ObservableProperty] private string pin = string.Empty;
    [ObservableProperty] private string pinRepetido = string.Empty;
    [ObservableProperty] private string mensaje = string.Empty;
    [ObservableProperty] private bool guardado;

    /// <summary>Decide si el PIN es aceptable antes de guardarlo. null = válido.</summary>
    internal static string? Validar(string? pin, string? repetido)
    {
        // Null becomes an empty string, so a missing PIN fails the length check instead of
        // throwing.
        string nuevo = pin?.Trim() ?? string.Empty;
        if (nuevo.Length < 6)
        {
            return "El PIN debe tener al menos 6 caracteres.";
        }
        // Length is checked first, so "12345" against "54321" reports the length error, not the
        // mismatch. The comparison is ordinal and case-sensitive.
        if (nuevo != repetido?.Trim())
        {
            return "Los dos PIN no coinciden.";
        }
        // Un PIN de todo el mismo carácter o de los típicos no protege nada.
        if (nuevo.Distinct().Count() == 1)
        {
            // For example, "aaaaaa" has one distinct character and ends here.
            return "Ese PIN es demasiado fácil de adivinar.";
        }
        // This is an exact, case-sensitive match against a fixed list, so "ABCDEF" or "1234567"
        // passes.
        if (nuevo is "123456" or "000000" or "111111" or "654321" or "abcdef")
        {
            return "Ese PIN es de los primeros que probaría cualquiera. Elige otro.";
        }
        return null;
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task GuardarAsync()
    {
        string? invalido = Validar(Pin, PinRepetido);
        if (invalido is not null)
        {
            Mensaje = invalido;
            return;
        }
        // The PIN is trimmed exactly as Validar checked it. Guardado is set only after the await,
        // so if the repository throws it stays false.
        await _usuarioRepo.FijarPinRecuperacionAsync(_usuarioId, Pin.Trim());
        Guardado = true;
    }
}
