// Sustituto (stand-in) de QuestPDF: API fluida que llaman los generadores de PDF de Taller.Data.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    readonly ContenedorDocumento contenedor = new();

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var documento = new Document();
        handler(documento.contenedor);
        return documento;
    }

    /// <summary>Maqueta cada página (cabecera, contenido repartido en páginas, pie) y guarda el PDF.</summary>
    public void GeneratePdf(string filePath)
    {
        Fuentes.Registrar();
        using var pdf = new PdfDocument();
        var l = new Lienzo();
        foreach (var p in contenedor.Paginas)
        {
            var ancho = p.Ancho - 2 * p.Margen;
            XGraphics? g = null;
            using (var medida = XGraphics.CreateMeasureContext(new XSize(p.Ancho, p.Alto), XGraphicsUnit.Point, XPageDirection.Downwards))
            {
                l.G = medida;
                var altoCabecera = p.Cabecera.Hijo.Medir(l, ancho, double.PositiveInfinity).Height;
                var altoPie = p.Pie.Hijo.Medir(l, ancho, double.PositiveInfinity).Height;
                var bandas = p.Contenido.Hijo.Bandas(l, p.Margen, ancho).ToList();
                double inicio = p.Margen + altoCabecera, fin = p.Alto - p.Margen - altoPie, y = 0;

                void NuevaPagina()
                {
                    g?.Dispose();
                    var pagina = pdf.AddPage();
                    pagina.Width = XUnit.FromPoint(p.Ancho);
                    pagina.Height = XUnit.FromPoint(p.Alto);
                    l.G = g = XGraphics.FromPdfPage(pagina);
                    l.Pagina = pdf.PageCount;
                    p.Cabecera.Hijo.Dibujar(l, new XRect(p.Margen, p.Margen, ancho, altoCabecera));
                    p.Pie.Hijo.Dibujar(l, new XRect(p.Margen, fin, ancho, altoPie));
                    y = inicio;
                }

                NuevaPagina();
                for (var i = 0; i < bandas.Count; i++)
                {
                    var b = bandas[i];
                    // La cabecera de una tabla no se queda sola al pie: pasa de página con la primera fila.
                    var siguiente = i + 1 < bandas.Count && ReferenceEquals(bandas[i + 1].Cabecera, b) ? bandas[i + 1].Alto : 0;
                    // A band that is taller than the free space on a fresh page is still drawn
                    // whole and runs past the footer, because this stub never splits a band.
                    // QuestPDF, by contrast, can split a long paragraph between pages.
                    if (y + b.Alto + siguiente > fin + 0.01 && y > inicio + 0.01)
                    {
                        NuevaPagina();
                        if (b.Cabecera is { } cab) { cab.Dibujar(y); y += cab.Alto; }
                    }
                    b.Dibujar(y);
                    y += b.Alto;
                }
            }
            g?.Dispose();
        }
        pdf.Save(filePath);
    }
}

internal sealed class ContenedorDocumento : IDocumentContainer
{
    public readonly List<PageDescriptor> Paginas = [];
}

public static class DocumentContainerExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var pagina = new PageDescriptor();
        handler(pagina);
        ((ContenedorDocumento)document).Paginas.Add(pagina);
    }
}

public sealed class PageDescriptor
{
    // A4 en puntos.
    internal double Ancho = 595.28, Alto = 841.89, Margen;
    internal readonly Hueco Cabecera = new(), Contenido = new(), Pie = new();

    public void Margin(float value) => Margen = value;

    public void Size(float width, float height) => (Ancho, Alto) = (width, height);

    public IContainer Header() => Cabecera;
    public IContainer Content() => Contenido;
    public IContainer Footer() => Pie;
}

public sealed class ColumnDescriptor
{
    internal readonly Columna Columna = new();

    public IContainer Item()
    {
        var hueco = new Hueco();
        Columna.Items.Add(hueco);
        return hueco;
    }
}

public sealed class RowDescriptor
{
    internal readonly Fila Fila = new();

    public IContainer RelativeItem(float size = 1) => Agregar(size, true);
    public IContainer ConstantItem(float size) => Agregar(size, false);

    IContainer Agregar(double valor, bool relativo)
    {
        var hueco = new Hueco();
        Fila.Items.Add((valor, relativo, hueco));
        return hueco;
    }
}

public sealed class TableDescriptor
{
    internal readonly Tabla Tabla = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(Tabla));

    public void Header(Action<TableCellDescriptor> handler) => handler(new(Tabla.Cabecera));

    public IContainer Cell() => new TableCellDescriptor(Tabla.Celdas).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    readonly Tabla tabla;
    internal TableColumnsDefinitionDescriptor(Tabla tabla) => this.tabla = tabla;

    public void RelativeColumn(float size = 1) => tabla.Columnas.Add((size, true));
    public void ConstantColumn(float size) => tabla.Columnas.Add((size, false));
}

public sealed class TableCellDescriptor
{
    readonly List<Hueco> celdas;
    internal TableCellDescriptor(List<Hueco> celdas) => this.celdas = celdas;

    public IContainer Cell()
    {
        var hueco = new Hueco();
        celdas.Add(hueco);
        return hueco;
    }
}

public sealed class TextDescriptor
{
    internal readonly Texto Texto = new();

    public TextSpanDescriptor Span(string? text) => Agregar(new Tramo { Texto = text ?? "" });
    public TextSpanDescriptor CurrentPageNumber() => Agregar(new Tramo { NumeroPagina = true });

    TextSpanDescriptor Agregar(Tramo tramo)
    {
        Texto.Tramos.Add(tramo);
        return new TextSpanDescriptor(tramo.Estilo);
    }
}

public sealed class TextSpanDescriptor
{
    readonly Estilo estilo;
    internal TextSpanDescriptor(Estilo estilo) => this.estilo = estilo;

    public TextSpanDescriptor FontSize(float value) { estilo.Tamano = value; return this; }
    public TextSpanDescriptor FontColor(string color) { estilo.Color = color; return this; }
    public TextSpanDescriptor Bold() { estilo.Negrita = true; return this; }
    /// <summary>
    /// In this stub, SemiBold only turns on the same bold flag as Bold. QuestPDF instead applies a
    /// semibold weight (600), which is lighter than bold.
    /// </summary>
    public TextSpanDescriptor SemiBold() => Bold();
    public TextSpanDescriptor Italic() { estilo.Cursiva = true; return this; }
    public TextSpanDescriptor Underline() { estilo.Subrayado = true; return this; }
}

public sealed class ImageDescriptor
{
    readonly Imagen imagen;
    internal ImageDescriptor(Imagen imagen) => this.imagen = imagen;

    /// <summary>
    /// In this stub, FitHeight sets the same flag as FitArea, so the image is also capped to the
    /// available width. QuestPDF's FitHeight scales the image to the available height only.
    /// </summary>
    public ImageDescriptor FitHeight() { imagen.Ajustar = true; return this; }
    public ImageDescriptor FitArea() { imagen.Ajustar = true; return this; }
}

public sealed class LineDescriptor
{
    readonly Linea linea;
    internal LineDescriptor(Linea linea) => this.linea = linea;

    public LineDescriptor LineColor(string color) { linea.Color = color; return this; }
}

public static class ElementExtensions
{
    static Hueco H(IContainer c) => (Hueco)c;
    static IContainer Decorar(IContainer c, Decorador d) => H(c).Poner(d).Hueco;

    public static IContainer Padding(this IContainer element, float value) => Decorar(element, new Relleno(value, value, value, value));
    public static IContainer PaddingTop(this IContainer element, float value) => Decorar(element, new Relleno(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer element, float value) => Decorar(element, new Relleno(0, 0, 0, value));
    public static IContainer AlignRight(this IContainer element) => Decorar(element, new Alinear(1));
    public static IContainer AlignCenter(this IContainer element) => Decorar(element, new Alinear(0.5));
    public static IContainer Background(this IContainer element, string color) => Decorar(element, new Fondo(color));
    public static IContainer Border(this IContainer element, float value) => Decorar(element, new Borde(value, value, value, value));
    public static IContainer BorderBottom(this IContainer element, float value) => Decorar(element, new Borde(0, 0, 0, value));
    public static IContainer Width(this IContainer element, float value) => Decorar(element, new Tamano(value, null));
    public static IContainer Height(this IContainer element, float value) => Decorar(element, new Tamano(null, value));

    /// <summary>Color del borde puesto justo antes (Border/BorderBottom).</summary>
    public static IContainer BorderColor(this IContainer element, string color)
    {
        if (H(element).Dueno is Borde borde) borde.Color = color;
        return element;
    }

    public static LineDescriptor LineHorizontal(this IContainer element, float size) => new(H(element).Poner(new Linea(size)));

    public static void Column(this IContainer element, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        H(element).Poner(d.Columna);
    }

    public static void Row(this IContainer element, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        H(element).Poner(d.Fila);
    }

    public static void Table(this IContainer element, Action<TableDescriptor> handler)
    {
        var d = new TableDescriptor();
        handler(d);
        H(element).Poner(d.Tabla);
    }

    public static TextSpanDescriptor Text(this IContainer element, string? text)
    {
        var d = new TextDescriptor();
        H(element).Poner(d.Texto);
        return d.Span(text);
    }

    public static void Text(this IContainer element, Action<TextDescriptor> content)
    {
        var d = new TextDescriptor();
        content(d);
        H(element).Poner(d.Texto);
    }

    public static ImageDescriptor Image(this IContainer element, string filePath) => Image(element, File.ReadAllBytes(filePath));

    public static ImageDescriptor Image(this IContainer element, byte[] imageData) =>
        new(H(element).Poner(new Imagen(Imagenes.Cargar(imageData))));
}
