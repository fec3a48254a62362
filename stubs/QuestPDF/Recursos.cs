// Sustituto (stand-in) de QuestPDF: fuentes del sistema e imágenes para PDFsharp.
using System.Buffers.Binary;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace QuestPDF.Infrastructure;

/// <summary>
/// Fuentes del sistema: Arial (y Segoe UI Symbol para ☑ ☐ ⚠) en Windows; DejaVu Sans
/// (paquete fonts-dejavu-core) en Linux, que ya trae esos símbolos.
/// </summary>
internal sealed class Fuentes : IFontResolver
{
    static readonly object Cerrojo = new();
    static readonly bool Windows = OperatingSystem.IsWindows();
    static readonly string Carpeta = Windows
        ? Environment.GetFolderPath(Environment.SpecialFolder.Fonts)
        : "/usr/share/fonts/truetype/dejavu";
    static readonly string[] Texto = Windows
        ? ["arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf"]
        : ["DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf"];

    public static void Registrar()
    {
        lock (Cerrojo)
            if (GlobalFontSettings.FontResolver is not Fuentes)
                GlobalFontSettings.FontResolver = new Fuentes();
    }

    /// <summary>Familia con la que se escribe el carácter: los símbolos van aparte solo en Windows.</summary>
    public static string Familia(char c) => Windows && c is >= '\u2190' and <= '\u2BFF' ? "Simbolos" : "Texto";

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        if (familyName == "Simbolos") return new FontResolverInfo("seguisym.ttf", isBold, isItalic);
        var i = (isBold ? 1 : 0) + (isItalic ? 2 : 0);
        return File.Exists(Path.Combine(Carpeta, Texto[i]))
            ? new FontResolverInfo(Texto[i])
            : new FontResolverInfo(Texto[0], isBold, isItalic);
    }

    public byte[]? GetFont(string faceName)
    {
        var ruta = Path.Combine(Carpeta, faceName);
        if (!File.Exists(ruta))
            throw new FileNotFoundException($"No se encuentra la fuente {ruta} para generar el PDF"
                + (Windows ? "." : " (instale el paquete fonts-dejavu-core)."), ruta);
        return File.ReadAllBytes(ruta);
    }
}

internal static class Imagenes
{
    public static XImage Cargar(byte[] datos) => XImage.FromStream(new MemoryStream(GrisAPaleta(datos)));

    /// <summary>
    /// PDFsharp no lee PNG en gris de 1, 2 o 4 bits (el PNG por defecto de QRCoder): se reescribe
    /// la cabecera como PNG con paleta de grises, con los mismos píxeles.
    /// </summary>
    static byte[] GrisAPaleta(byte[] d)
    {
        if (d.Length < 33 || d[0] != 0x89 || d[1] != (byte)'P' || d[25] != 0 || d[24] >= 8) return d;
        var niveles = 1 << d[24];
        var paleta = new byte[niveles * 3];
        for (var i = 0; i < paleta.Length; i++) paleta[i] = (byte)(255 * (i / 3) / (niveles - 1));
        var cabecera = d[16..29];
        cabecera[9] = 3;
        var s = new MemoryStream();
        s.Write(d, 0, 8);
        Trozo(s, "IHDR", cabecera);
        Trozo(s, "PLTE", paleta);
        for (var p = 33; p + 12 <= d.Length;)
        {
            var largo = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(p));
            if (Encoding.ASCII.GetString(d, p + 4, 4) != "tRNS") s.Write(d, p, largo + 12);
            p += largo + 12;
        }
        return s.ToArray();
    }

    static void Trozo(Stream s, string tipo, byte[] datos)
    {
        var cuerpo = Encoding.ASCII.GetBytes(tipo).Concat(datos).ToArray();
        var numero = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(numero, datos.Length);
        s.Write(numero);
        s.Write(cuerpo);
        uint crc = 0xFFFFFFFF;
        foreach (var b in cuerpo)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(numero, ~crc);
        s.Write(numero);
    }
}
