using System.Numerics;
using System.Text;

namespace Taller.Domain;

/// <summary>
/// Comprueba la estructura del IBAN (SEPA) con el algoritmo ISO 13616: país de dos letras, cifras
/// de control de dos dígitos, longitud entre 15 y 34 caracteres, y resto 1 en módulo 97 tras mover
/// los cuatro primeros caracteres al final y pasar las letras a números (A=10...Z=35). Solo
/// comprueba el formato, no que el banco o la cuenta existan.
/// </summary>
public static class ValidadorIban
{
    public static string Normalizar(string? iban)
        => new string((iban ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    public static bool EsValido(string? iban)
    {
        var normalizado = Normalizar(iban);
        // Length is counted after removing whitespace only. Dashes stay, and they then fail the
        // alphanumeric check below.
        if (normalizado.Length is < 15 or > 34) return false;

        // El código de país debe ser dos letras, y el par de control dos cifras; el resto alfanumérico.
        if (!char.IsLetter(normalizado[0]) || !char.IsLetter(normalizado[1])) return false;
        if (!char.IsDigit(normalizado[2]) || !char.IsDigit(normalizado[3])) return false;
        if (!normalizado.All(char.IsLetterOrDigit)) return false;

        // Mover los primeros cuatro caracteres al final y sustituir cada letra por su número
        // (A=10, B=11, ..., Z=35).
        var movido = normalizado[4..] + normalizado[..4];
        // Twice the length covers an input of all letters, each of which becomes two digits.
        var numerico = new StringBuilder(movido.Length * 2);
        foreach (var c in movido)
        {
            // After uppercasing, A–Z map to 10–35, so "ES" becomes "1428".
            numerico.Append(char.IsDigit(c)
                ? c.ToString()
                : (c - 'A' + 10).ToString());
        }

        // A 34-character IBAN can become up to 68 digits, far beyond long, hence BigInteger.
        if (!BigInteger.TryParse(numerico.ToString(), out var valor)) return false;
        return valor % 97 == 1;
    }
}
