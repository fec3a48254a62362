// Sustituto (stand-in) de QuestPDF: elementos que se miden y se dibujan con PDFsharp.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace QuestPDF.Infrastructure;

/// <summary>Trozo vertical del contenido que no se parte entre páginas; las filas de tabla llevan su cabecera.</summary>
internal sealed record Banda(double Alto, Action<double> Dibujar, Banda? Cabecera = null);

/// <summary>Gráficos en uso (de medida o de la página en curso), número de página y fuentes del documento.</summary>
internal sealed class Lienzo
{
    public XGraphics G = null!;
    public int Pagina;
    readonly Dictionary<(string, double, bool, bool), XFont> fuentes = [];

    public XFont Fuente(string familia, Estilo e)
    {
        var clave = (familia, e.Tamano, e.Negrita, e.Cursiva);
        if (!fuentes.TryGetValue(clave, out var f))
            fuentes[clave] = f = new XFont(familia, e.Tamano,
                (e.Negrita ? XFontStyleEx.Bold : 0) | (e.Cursiva ? XFontStyleEx.Italic : 0),
                new XPdfFontOptions(PdfFontEncoding.Unicode));
        return f;
    }

    public static XColor Color(string hex)
    {
        var h = hex.TrimStart('#');
        var v = Convert.ToUInt32(h.Length == 6 ? "FF" + h : h, 16);
        return XColor.FromArgb((int)(v >> 24), (int)(v >> 16 & 255), (int)(v >> 8 & 255), (int)(v & 255));
    }
}

internal sealed class Hueco(Elemento? dueno = null) : IContainer
{
    public Elemento Hijo = new Vacio();
    public readonly Elemento? Dueno = dueno;
    public T Poner<T>(T e) where T : Elemento { Hijo = e; return e; }
}

internal abstract class Elemento
{
    /// <summary>Tamaño que necesita con ese ancho; alto es el límite (infinito si no lo hay).</summary>
    public abstract XSize Medir(Lienzo l, double ancho, double alto);
    public abstract void Dibujar(Lienzo l, XRect area);

    /// <summary>Bandas en que se reparte entre páginas; por defecto, una sola.</summary>
    public virtual IEnumerable<Banda> Bandas(Lienzo l, double x, double ancho)
    {
        // Any element that does not override Bandas becomes a single band that is never split
        // between pages; this includes text paragraphs and images. QuestPDF can carry the
        // remaining lines of a long paragraph onto the next page.
        var alto = Medir(l, ancho, double.PositiveInfinity).Height;
        yield return new Banda(alto, y => Dibujar(l, new XRect(x, y, ancho, alto)));
    }

    protected static double[] Repartir(IList<(double Valor, bool Relativo)> partes, double ancho)
    {
        var resto = Math.Max(0, ancho - partes.Where(p => !p.Relativo).Sum(p => p.Valor));
        var relativos = partes.Where(p => p.Relativo).Sum(p => p.Valor);
        return partes.Select(p => p.Relativo ? resto * p.Valor / relativos : p.Valor).ToArray();
    }
}

internal sealed class Vacio : Elemento
{
    public override XSize Medir(Lienzo l, double ancho, double alto) => new(0, 0);
    public override void Dibujar(Lienzo l, XRect area) { }
}

internal abstract class Decorador : Elemento
{
    public readonly Hueco Hueco;
    protected Decorador() => Hueco = new Hueco(this);
    protected Elemento Hijo => Hueco.Hijo;
    public override XSize Medir(Lienzo l, double ancho, double alto) => Hijo.Medir(l, ancho, alto);
}

internal sealed class Relleno(double izq, double arr, double der, double abj) : Decorador
{
    public override XSize Medir(Lienzo l, double ancho, double alto)
    {
        var s = Hijo.Medir(l, Math.Max(0, ancho - izq - der), alto - arr - abj);
        return new XSize(s.Width + izq + der, s.Height + arr + abj);
    }

    public override void Dibujar(Lienzo l, XRect r) =>
        Hijo.Dibujar(l, new XRect(r.X + izq, r.Y + arr, Math.Max(0, r.Width - izq - der), Math.Max(0, r.Height - arr - abj)));

    public override IEnumerable<Banda> Bandas(Lienzo l, double x, double ancho)
    {
        if (arr > 0) yield return new Banda(arr, _ => { });
        foreach (var b in Hijo.Bandas(l, x + izq, Math.Max(0, ancho - izq - der))) yield return b;
        if (abj > 0) yield return new Banda(abj, _ => { });
    }
}

/// <summary>Alineación horizontal: 1 a la derecha, 0,5 al centro.</summary>
internal sealed class Alinear(double factor) : Decorador
{
    public override void Dibujar(Lienzo l, XRect r)
    {
        var s = Hijo.Medir(l, r.Width, r.Height);
        Hijo.Dibujar(l, new XRect(r.X + (r.Width - s.Width) * factor, r.Y, s.Width, r.Height));
    }
}

internal sealed class Fondo(string color) : Decorador
{
    public override void Dibujar(Lienzo l, XRect r)
    {
        l.G.DrawRectangle(new XSolidBrush(Lienzo.Color(color)), r);
        Hijo.Dibujar(l, r);
    }
}

internal sealed class Borde(double izq, double arr, double der, double abj) : Decorador
{
    public string Color = "#000000";

    public override void Dibujar(Lienzo l, XRect r)
    {
        Hijo.Dibujar(l, r);
        var c = Lienzo.Color(Color);
        if (arr > 0) l.G.DrawLine(new XPen(c, arr), r.Left, r.Top, r.Right, r.Top);
        if (abj > 0) l.G.DrawLine(new XPen(c, abj), r.Left, r.Bottom, r.Right, r.Bottom);
        if (izq > 0) l.G.DrawLine(new XPen(c, izq), r.Left, r.Top, r.Left, r.Bottom);
        if (der > 0) l.G.DrawLine(new XPen(c, der), r.Right, r.Top, r.Right, r.Bottom);
    }
}

/// <summary>Ancho y/o alto fijos.</summary>
internal sealed class Tamano(double? ancho, double? alto) : Decorador
{
    public override XSize Medir(Lienzo l, double disponible, double limite)
    {
        var s = Hijo.Medir(l, Math.Min(ancho ?? disponible, disponible), alto ?? limite);
        return new XSize(ancho ?? s.Width, alto ?? s.Height);
    }

    public override void Dibujar(Lienzo l, XRect r) =>
        Hijo.Dibujar(l, new XRect(r.X, r.Y, Math.Min(ancho ?? r.Width, r.Width), alto ?? r.Height));
}

internal sealed class Linea(double grosor) : Elemento
{
    public string Color = "#000000";
    public override XSize Medir(Lienzo l, double ancho, double alto) => new(ancho, grosor);
    public override void Dibujar(Lienzo l, XRect r) =>
        l.G.DrawLine(new XPen(Lienzo.Color(Color), grosor), r.Left, r.Top + grosor / 2, r.Right, r.Top + grosor / 2);
}

/// <summary>Imagen a todo el ancho; con Ajustar, además cabe en el alto disponible.</summary>
internal sealed class Imagen(XImage imagen) : Elemento
{
    public bool Ajustar;

    public override XSize Medir(Lienzo l, double ancho, double alto)
    {
        double iw = imagen.PixelWidth, ih = imagen.PixelHeight;
        var escala = Ajustar ? Math.Min(ancho / iw, alto / ih) : ancho / iw;
        return new XSize(iw * escala, ih * escala);
    }

    public override void Dibujar(Lienzo l, XRect r)
    {
        var s = Medir(l, r.Width, r.Height);
        l.G.DrawImage(imagen, r.X, r.Y, s.Width, s.Height);
    }
}

internal sealed class Estilo
{
    public double Tamano = 12;
    public bool Negrita, Cursiva, Subrayado;
    public string Color = "#000000";
}

internal sealed class Tramo
{
    public string Texto = "";
    public bool NumeroPagina;
    public readonly Estilo Estilo = new();
}

/// <summary>Párrafo de tramos con estilo, partido en renglones por palabras.</summary>
internal sealed partial class Texto : Elemento
{
    public readonly List<Tramo> Tramos = [];

    sealed record Pieza(string Cadena, XFont Fuente, Estilo Estilo, double X, double Ancho);

    sealed class Renglon
    {
        public readonly List<Pieza> Piezas = [];
        public double Ancho, Alto, Ascenso;

        public void Medida(XFont f)
        {
            Alto = Math.Max(Alto, f.GetHeight());
            Ascenso = Math.Max(Ascenso, f.Size * f.Metrics.Ascent / f.Metrics.UnitsPerEm);
        }

        public void Poner(Pieza p)
        {
            Piezas.Add(p with { X = Ancho });
            Ancho += p.Ancho;
            Medida(p.Fuente);
        }
    }

    [GeneratedRegex(@"\n|[^\S\n]+|\S+")]
    private static partial Regex Fichas();

    List<Renglon> Componer(Lienzo l, double ancho)
    {
        var renglones = new List<Renglon> { new() };
        Pieza? espacio = null;
        foreach (var t in Tramos)
        {
            var texto = l.Fuente("Texto", t.Estilo);
            renglones[^1].Medida(texto);
            foreach (Match m in Fichas().Matches(t.NumeroPagina ? l.Pagina.ToString() : t.Texto))
            {
                var r = renglones[^1];
                if (m.Value == "\n")
                {
                    renglones.Add(new());
                    renglones[^1].Medida(texto);
                    espacio = null;
                    continue;
                }
                if (char.IsWhiteSpace(m.Value[0]))
                {
                    if (r.Piezas.Count > 0)
                        espacio = new Pieza(m.Value, texto, t.Estilo, 0, l.G.MeasureString(m.Value, texto).Width);
                    continue;
                }
                var trozos = Trocear(l, m.Value, t.Estilo).ToList();
                var w = trozos.Sum(p => p.Ancho);
                if (r.Piezas.Count > 0 && r.Ancho + (espacio?.Ancho ?? 0) + w > ancho + 0.01)
                {
                    renglones.Add(r = new Renglon());
                    espacio = null;
                }
                if (espacio is not null) r.Poner(espacio);
                espacio = null;
                if (w <= ancho + 0.01)
                {
                    trozos.ForEach(r.Poner);
                    continue;
                }
                // Palabra más ancha que el hueco: se parte letra a letra.
                foreach (var p in trozos)
                    foreach (var c in p.Cadena)
                    {
                        var letra = new Pieza(c.ToString(), p.Fuente, p.Estilo, 0, l.G.MeasureString(c.ToString(), p.Fuente).Width);
                        if (r.Piezas.Count > 0 && r.Ancho + letra.Ancho > ancho + 0.01) renglones.Add(r = new Renglon());
                        r.Poner(letra);
                    }
            }
        }
        return renglones;
    }

    /// <summary>Parte una palabra en tramos de la misma familia de fuente (texto o símbolos).</summary>
    static IEnumerable<Pieza> Trocear(Lienzo l, string s, Estilo e)
    {
        for (int i = 0, j; i < s.Length; i = j)
        {
            var familia = Fuentes.Familia(s[i]);
            for (j = i + 1; j < s.Length && Fuentes.Familia(s[j]) == familia; j++) { }
            var f = l.Fuente(familia, e);
            yield return new Pieza(s[i..j], f, e, 0, l.G.MeasureString(s[i..j], f).Width);
        }
    }

    public override XSize Medir(Lienzo l, double ancho, double alto)
    {
        var renglones = Componer(l, ancho);
        return new XSize(renglones.Max(r => r.Ancho), renglones.Sum(r => r.Alto));
    }

    public override void Dibujar(Lienzo l, XRect r)
    {
        var y = r.Y;
        foreach (var renglon in Componer(l, r.Width))
        {
            var linea = y + renglon.Ascenso;
            foreach (var p in renglon.Piezas)
            {
                var color = Lienzo.Color(p.Estilo.Color);
                l.G.DrawString(p.Cadena, p.Fuente, new XSolidBrush(color), r.X + p.X, linea, XStringFormats.BaseLineLeft);
                if (p.Estilo.Subrayado)
                    l.G.DrawLine(new XPen(color, p.Fuente.Size * 0.06), r.X + p.X, linea + p.Fuente.Size * 0.12,
                        r.X + p.X + p.Ancho, linea + p.Fuente.Size * 0.12);
            }
            y += renglon.Alto;
        }
    }
}

internal sealed class Columna : Elemento
{
    public readonly List<Hueco> Items = [];

    public override XSize Medir(Lienzo l, double ancho, double alto)
    {
        var tamanos = Items.Select(i => i.Hijo.Medir(l, ancho, double.PositiveInfinity)).ToList();
        return new XSize(tamanos.Select(s => s.Width).DefaultIfEmpty(0).Max(), tamanos.Sum(s => s.Height));
    }

    public override void Dibujar(Lienzo l, XRect r)
    {
        var y = r.Y;
        foreach (var b in Bandas(l, r.X, r.Width)) { b.Dibujar(y); y += b.Alto; }
    }

    public override IEnumerable<Banda> Bandas(Lienzo l, double x, double ancho) =>
        Items.SelectMany(i => i.Hijo.Bandas(l, x, ancho));
}

internal sealed class Fila : Elemento
{
    public readonly List<(double Valor, bool Relativo, Hueco Hueco)> Items = [];

    double[] Anchos(double ancho) => Repartir(Items.Select(i => (i.Valor, i.Relativo)).ToList(), ancho);

    public override XSize Medir(Lienzo l, double ancho, double alto)
    {
        var a = Anchos(ancho);
        var h = Items.Select((i, k) => i.Hueco.Hijo.Medir(l, a[k], alto).Height).DefaultIfEmpty(0).Max();
        return new XSize(Items.Any(i => i.Relativo) ? ancho : a.Sum(), h);
    }

    public override void Dibujar(Lienzo l, XRect r)
    {
        var a = Anchos(r.Width);
        var x = r.X;
        for (var k = 0; k < Items.Count; x += a[k++])
            Items[k].Hueco.Hijo.Dibujar(l, new XRect(x, r.Y, a[k], r.Height));
    }
}

/// <summary>Tabla: celdas por orden de izquierda a derecha; cada fila es una banda y la cabecera se repite en cada página.</summary>
internal sealed class Tabla : Elemento
{
    public readonly List<(double Valor, bool Relativo)> Columnas = [];
    public readonly List<Hueco> Cabecera = [], Celdas = [];

    public override XSize Medir(Lienzo l, double ancho, double alto) =>
        new(Columnas.Any(c => c.Relativo) ? ancho : Columnas.Sum(c => c.Valor), Bandas(l, 0, ancho).Sum(b => b.Alto));

    public override void Dibujar(Lienzo l, XRect r)
    {
        var y = r.Y;
        foreach (var b in Bandas(l, r.X, r.Width)) { b.Dibujar(y); y += b.Alto; }
    }

    public override IEnumerable<Banda> Bandas(Lienzo l, double x, double ancho)
    {
        var a = Repartir(Columnas, ancho);
        var n = Math.Max(1, Columnas.Count);
        Banda BandaDe(List<Hueco> celdas, Banda? cabecera)
        {
            var filas = celdas.Chunk(n).Select(f => (Celdas: f,
                Alto: f.Select((c, k) => c.Hijo.Medir(l, a[k], double.PositiveInfinity).Height).Max())).ToList();
            return new Banda(filas.Sum(f => f.Alto), y =>
            {
                foreach (var f in filas)
                {
                    var cx = x;
                    for (var k = 0; k < f.Celdas.Length; cx += a[k++])
                        f.Celdas[k].Hijo.Dibujar(l, new XRect(cx, y, a[k], f.Alto));
                    y += f.Alto;
                }
            }, cabecera);
        }
        Banda? cab = null;
        if (Cabecera.Count > 0) yield return cab = BandaDe(Cabecera, null);
        foreach (var fila in Celdas.Chunk(n)) yield return BandaDe([.. fila], cab);
    }
}
