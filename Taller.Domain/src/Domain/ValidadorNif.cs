/*
 * Checks the shape and control character of a Spanish ID number offline. Input is uppercased and
 * stripped of dashes and spaces, and must then be nine characters long. The first character routes
 * it: a digit goes to the DNI check, X, Y or Z to the NIE check, and anything else to the CIF
 * check. DNI and NIE share the mod-23 letter table, while CIF uses a doubled-digit sum.
 */
namespace Taller.Domain;

/// <summary>
/// Validación local de estructura y letra de control de DNI/NIE/CIF (sin consultar ninguna base de
/// datos online — es puro algoritmo estándar).
/// </summary>
public static class ValidadorNif
{
    const string LetrasDni = "TRWAGMYFPDXBNJZSQVHLCKE";
    const string LetrasCifControl = "JABCDEFGHI";

    public static bool EsValido(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return false;

        var normalizado = valor.Trim().ToUpperInvariant().Replace("-", "").Replace(" ", "");
        if (normalizado.Length != 9) return false;

        return normalizado[0] switch
        {
            >= '0' and <= '9' => EsDniValido(normalizado),
            'X' or 'Y' or 'Z' => EsNieValido(normalizado),
            _ => EsCifValido(normalizado),
        };
    }

    private static bool EsDniValido(string v)
    {
        if (!int.TryParse(v[..8], out var numero)) return false;
        return v[8] == LetrasDni[numero % 23];
    }

    private static bool EsNieValido(string v)
    {
        // X, Y and Z become a leading 0, 1 or 2 so the DNI rule applies, e.g. Y1234567 is checked
        // as 11234567.
        var prefijo = v[0] switch { 'X' => "0", 'Y' => "1", _ => "2" };
        if (!int.TryParse(prefijo + v[1..8], out var numero)) return false;
        return v[8] == LetrasDni[numero % 23];
    }

    private static bool EsCifValido(string v)
    {
        var tipo = v[0];
        if (!"ABCDEFGHJNPQRSUVW".Contains(tipo)) return false;
        if (!v[1..8].All(char.IsDigit)) return false;

        int sumaPares = 0, sumaImpares = 0;
        // Odd positions add their digit doubled, minus 9 if above 9 (7 gives 14, counted as 5);
        // even positions add the plain digit.
        for (var i = 1; i <= 7; i++)
        {
            var digito = v[i] - '0';
            if (i % 2 == 0)
            {
                sumaPares += digito;
            }
            else
            {
                var doble = digito * 2;
                sumaImpares += doble > 9 ? doble - 9 : doble;
            }
        }

        var control = (sumaPares + sumaImpares) % 10;
        // A total of 23 gives control 3 and check value 7, while a control of 0 stays 0 instead of
        // becoming 10.
        var digitoControl = control == 0 ? 0 : 10 - control;
        var caracterControl = v[8];

        // Algunos tipos de entidad van siempre con letra de control, otros siempre con dígito,
        // y el resto aceptan ambos.
        if ("PQSNW".Contains(tipo)) return caracterControl == LetrasCifControl[digitoControl];
        if ("ABEH".Contains(tipo)) return caracterControl == (char)('0' + digitoControl);
        return caracterControl == (char)('0' + digitoControl) || caracterControl == LetrasCifControl[digitoControl];
    }
}
