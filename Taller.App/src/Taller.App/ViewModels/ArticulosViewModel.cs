using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taller.App.Services;
using Taller.Data;
using Taller.Domain;

namespace Taller.App.ViewModels;

/// <summary>
/// Catálogo de artículos e inventario.
/// </summary>
public partial class ArticulosViewModel : ObservableObject
{
    private readonly ArticuloRepository _articuloRepo;
    private readonly AlmacenRepository _almacenRepo;
    private readonly SessionService _session;
    // Import de artículos desde CSV.
    private readonly ImportacionService _importacion;
    private readonly ProveedorRepository _proveedorRepo;
    // Piezas compatibles con una matrícula/vehículo.
    private readonly VehiculoRepository _vehiculoRepo;
    /// <summary><c>Version</c> del artículo cargado, para guardar con
    /// control de concurrencia optimista (no pisar la edición de otro usuario).</summary>
    private int _articuloVersionCargada;

    /// <summary>
    /// Shared by the normal listing and the compatible-vehicle search; whichever ran last fills it.
    /// </summary>
    public ObservableCollection<Articulo> Articulos { get; } = new();
    public ObservableCollection<Articulo> AlertasReposicion { get; } = new();
    public ObservableCollection<Almacen> AlmacenesDisponibles { get; } = new();
    // Catálogo de proveedores que alimenta el ComboBox del formulario.
    public ObservableCollection<Proveedor> ProveedoresDisponibles { get; } = new();
    // Posibles categorías del catálogo (alimenta también el filtro del listado).
    public ObservableCollection<string> CategoriasDisponibles { get; } = new();
    // Aplicaciones (vehículos compatibles) de la pieza del formulario actual.
    public ObservableCollection<AplicacionArticulo> AplicacionesFormulario { get; } = new();
    [ObservableProperty] private Articulo? articuloSeleccionado;

    // Filtros del listado. Cambiar cualquiera de ellos refresca sólo el listado (no los catálogos).
    [ObservableProperty] private string busqueda = string.Empty;
    /// <summary>
    /// Holds the token of the pending debounce, so the next keystroke can cancel it.
    /// </summary>
    private CancellationTokenSource? _ctsBusqueda;
    [ObservableProperty] private Almacen? almacenFiltro;
    [ObservableProperty] private int articuloIdEdicion;
    [ObservableProperty] private string? categoriaFiltro;
    [ObservableProperty] private string? tituloResultados;
    // Búsqueda de piezas por vehículo del taller.
    [ObservableProperty] private string busquedaMatricula = string.Empty;

    // Inputs para añadir una aplicación a la pieza del formulario.
    [ObservableProperty] private string nuevaAplicacionMarca = string.Empty;
    [ObservableProperty] private string nuevaAplicacionModelo = string.Empty;
    [ObservableProperty] private AplicacionArticulo? aplicacionSeleccionada;

    // Campos del formulario de alta/edición, separados de los filtros del listado.
    [ObservableProperty] private string referenciaFormulario = string.Empty;
    [ObservableProperty] private string descripcionFormulario = string.Empty;
    [ObservableProperty] private string? categoriaFormulario;
    [ObservableProperty] private decimal precioCosteFormulario;
    [ObservableProperty] private decimal precioVentaFormulario;
    [ObservableProperty] private decimal tipoIVAFormulario = 21m;
    // Tipos de IVA admitidos por el formulario (0 | 4 | 10 | 21).
    public decimal[] TiposIVADisponibles { get; } = new[] { 21m, 10m, 4m, 0m };
    [ObservableProperty] private decimal stockActualFormulario;
    [ObservableProperty] private decimal stockMinimoFormulario;
    [ObservableProperty] private Almacen? almacenFormulario;
    [ObservableProperty] private Proveedor? proveedorFormulario;

    [ObservableProperty] private decimal cantidadAjuste;
    [ObservableProperty] private string? motivoAjuste;
    [ObservableProperty] private string? mensaje;

    // Movimientos de stock y números de serie.
    private readonly MovimientoStockRepository _movRepo;

    // Búsqueda por número de serie.
    private readonly ActividadService? _actividad;
    [ObservableProperty] private string? busquedaSerie;

    public ArticulosViewModel(ArticuloRepository articuloRepo,
        AlmacenRepository almacenRepo,
        SessionService session,
        ImportacionService importacion,
        ProveedorRepository proveedorRepo,
        VehiculoRepository vehiculoRepo,
        MovimientoStockRepository movRepo,
        ActividadService? actividad = null)
    {
        _articuloRepo = articuloRepo;
        _almacenRepo = almacenRepo;
        _session = session;
        _importacion = importacion;
        _proveedorRepo = proveedorRepo;
        _vehiculoRepo = vehiculoRepo;
        _movRepo = movRepo;
        _actividad = actividad;
        // The constructor does not wait for the load. It is queued through CargaDatos.EnColaAsync,
        // and any failure text ends up in Mensaje.
        CargaDatos.EnColaAsync(
            InicializarAsync,
            fallo => Mensaje = fallo);
    }

    /// <summary>
    /// Refresca el listado esperando a que el usuario deje de
    /// escribir; si mientras tanto escribe otra letra, la búsqueda anterior se aborta
    /// sin tocar la BD ni la UI.
    /// </summary>
    private async Task DebounceCargarAsync(CancellationToken token)
    {
        try
        {
            // Each keystroke cancels the previous token, so this Delay throws and only the last
            // keystroke in a 300 ms window reaches the database.
            await Task.Delay(300, token);
            // The token is not passed on. Once the 300 ms have passed, this load runs even if
            // another keystroke arrives, and that keystroke queues its own load.
            await CargaDatos.EnColaAsync(
                CargarAsync,
                fallo => Mensaje = fallo);
        }
        catch (OperationCanceledException)
        {
            // El usuario siguió escribiendo: esta búsqueda quedó obsoleta, no pasa nada.
        }
    }

    /// <summary>
    /// True mientras se edita un artículo existente.
    /// </summary>
    public bool EsEdicionArticulo => ArticuloIdEdicion != 0;

    // «Eliminar» es sólo para el Jefe (Administración y Ventas no
    // deberían borrar).
    public bool EsJefe => _session.Puede(Permiso.GestionUsuarios);

    // Importa artículos (y stock) desde un CSV.
    [RelayCommand]
    private async Task ImportarCsvAsync()
    {
        var dialogo = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Selecciona el CSV de artículos / stock",
            Filter = "Archivos CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*"
        };
        // ShowDialog returns bool?, and both cancel (false) and null stop here.
        if (dialogo.ShowDialog() != true) return;

        Mensaje = "Importando...";
        try
        {
            ResultadoImport r = await _importacion.ImportarArticulosAsync(dialogo.FileName);
            // Reloads warehouses, providers, categories, the listing and alerts, since the import
            // can add articles and stock.
            await InicializarAsync();
            Mensaje = $"Importación terminada: {r.Creados} creado(s), {r.Actualizados} actualizado(s).";
            if (r.Errores.Count > 0)
            {
                // Only the first 15 errors are shown. Mensaje reports the created and updated
                // counts only.
                System.Windows.MessageBox.Show(string.Join("\n", r.Errores.Take(15)), "Importación de artículos",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            Mensaje = "No se pudo importar: " + ex.Message;
        }
    }

    // Guarda la plantilla de importación de artículos (CSV con
    // cabeceras listas) para que el taller la rellene en Excel y la suba con
    // «Importar». Antes había que conocer las cabeceras de memoria.
    [RelayCommand]
    private void DescargarPlantillaCsv()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar plantilla de artículos",
            Filter = "Archivo CSV (*.csv)|*.csv",
            FileName = "plantilla_articulos.csv"
        };
        if (dlg.ShowDialog() != true) return;

        // Encoding.UTF8 writes a byte-order mark, which lets Excel read accented headers as UTF-8.
        System.IO.File.WriteAllText(dlg.FileName, Taller.Data.ImportacionService.PlantillaArticulosCsv(),
            System.Text.Encoding.UTF8);
        Mensaje = "Plantilla guardada. Rellénala en Excel y usa 'Importar'.";
    }

    /// <summary>
    /// Carga en secuencia almacenes, proveedores, categorías, el listado y las alertas de reposición.
    /// </summary>
    private async Task InicializarAsync()
    {
        List<Almacen> almacenes = await _almacenRepo.ListarAsync();
        AlmacenesDisponibles.Clear();
        foreach (Almacen almacen in almacenes)
        {
            AlmacenesDisponibles.Add(almacen);
        }

        List<Proveedor> proveedores = await _proveedorRepo.ListarAsync(soloActivos: true);
        ProveedoresDisponibles.Clear();
        foreach (Proveedor proveedor in proveedores)
        {
            ProveedoresDisponibles.Add(proveedor);
        }

        await CargarCategoriasAsync();
        await CargarAsync();
        await CargarAlertasAsync();
    }

    private async Task CargarCategoriasAsync()
    {
        List<string> categorias = await _articuloRepo.ObtenerCategoriasAsync();
        CategoriasDisponibles.Clear();
        foreach (string categoria in categorias)
        {
            CategoriasDisponibles.Add(categoria);
        }
    }

    private async Task CargarAsync()
    {
        List<Articulo> articulos = await _articuloRepo.BuscarAsync(Busqueda, AlmacenFiltro?.Id, false, CategoriaFiltro);
        Articulos.Clear();
        foreach (Articulo articulo in articulos)
        {
            Articulos.Add(articulo);
        }

        // Null marks the normal listing, as opposed to the title set by BuscarPorMatriculaAsync.
        TituloResultados = null;
    }

    // Busca piezas compatibles con una matrícula (o marca). Si la
    // matrícula coincide con un vehículo del taller, se usa su marca/modelo.
    [RelayCommand]
    private async Task BuscarPorMatriculaAsync()
    {
        if (string.IsNullOrWhiteSpace(BusquedaMatricula))
        {
            Mensaje = "Introduce una matrícula (o marca) para buscar piezas compatibles.";
            return;
        }

        string texto = BusquedaMatricula.Trim();
        List<Vehiculo> encontrados = await _vehiculoRepo.BuscarAsync(texto);
        Vehiculo? vehiculo = encontrados.FirstOrDefault();
        // With no vehicle match, the typed text itself is used as the brand and no model filter is
        // applied. With several matches, only the first one is used.
        string marca = vehiculo?.Marca ?? texto;
        string? modelo = vehiculo?.Modelo;

        List<Articulo> articulos = await _articuloRepo.BuscarCompatiblesConVehiculoAsync(marca, modelo);
        Articulos.Clear();
        foreach (Articulo? articulo in articulos)
        {
            Articulos.Add(articulo);
        }

        string? quien = vehiculo is not null
            ? $"{vehiculo.Marca} {vehiculo.Modelo} ({vehiculo.Matricula})"
            : marca;
        TituloResultados = $"Piezas compatibles con {quien}: {articulos.Count}";
        Mensaje = articulos.Count == 0
            ? $"No hay piezas etiquetadas como compatibles con {quien}. Añade la compatibilidad al editar cada pieza."
            : TituloResultados;
    }

    private async Task CargarAlertasAsync()
    {
        List<Articulo> alertas = await _articuloRepo.ObtenerAlertasReposicionAsync();
        AlertasReposicion.Clear();
        foreach (Articulo alerta in alertas)
        {
            AlertasReposicion.Add(alerta);
        }
    }

    // Añade una aplicación a la lista temporal del formulario. No persiste todavía:
    // se guarda junto con el resto del artículo al pulsar Guardar (vía ReemplazarAplicacionesAsync).
    [RelayCommand]
    private void AgregarAplicacion()
    {
        if (string.IsNullOrWhiteSpace(NuevaAplicacionMarca))
        {
            Mensaje = "Escribe al menos la marca del vehículo compatible.";
            return;
        }
        // Model is optional. A blank model is stored as null, not as an empty string.
        AplicacionesFormulario.Add(new AplicacionArticulo
        {
            Marca = NuevaAplicacionMarca.Trim(),
            Modelo = string.IsNullOrWhiteSpace(NuevaAplicacionModelo) ? null : NuevaAplicacionModelo.Trim()
        });
        // The inputs are cleared only after a successful add. The same brand/model pair can be
        // added more than once, because no duplicate check is made.
        NuevaAplicacionMarca = string.Empty;
        NuevaAplicacionModelo = string.Empty;
    }

    [RelayCommand]
    private void QuitarAplicacion(AplicacionArticulo? aplicacion)
    {
        // The command parameter takes precedence. A null parameter falls back to the selected row,
        // and with neither set nothing is removed.
        AplicacionArticulo? objetivo = aplicacion ?? AplicacionSeleccionada;
        if (objetivo is not null)
        {
            AplicacionesFormulario.Remove(objetivo);
        }
    }

    [RelayCommand]
    private Task BuscarAsync() => CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);

    [RelayCommand]
    private void NuevoArticulo()
    {
        ArticuloSeleccionado = null;
        LimpiarFormulario();
    }

    [RelayCommand]
    private void LimpiarFiltros()
    {
        // Each property that actually changes queues its own reload, so clearing both filters can
        // queue two loads.
        AlmacenFiltro = null;
        CategoriaFiltro = null;
    }

    // Al seleccionar un artículo se vuelca en el formulario; sin selección, el formulario se limpia.
    partial void OnArticuloSeleccionadoChanged(Articulo? value)
    {
        if (value is null)
        {
            LimpiarFormulario();
            return;
        }

        ArticuloIdEdicion = value.Id;
        ReferenciaFormulario = value.Referencia;
        DescripcionFormulario = value.Descripcion;
        CategoriaFormulario = value.Categoria;
        PrecioCosteFormulario = value.PrecioCoste;
        PrecioVentaFormulario = value.PrecioVenta;
        TipoIVAFormulario = value.TipoIVA;
        StockActualFormulario = value.StockActual;
        StockMinimoFormulario = value.StockMinimo;
        // Matched by Id against the loaded lists. ProveedoresDisponibles holds only active
        // providers, so an inactive provider yields null here.
        AlmacenFormulario = AlmacenesDisponibles.FirstOrDefault(a => a.Id == value.AlmacenId);
        ProveedorFormulario = ProveedoresDisponibles.FirstOrDefault(p => p.Id == value.ProveedorId);
        // This version is what GuardarArticuloInternoAsync sends back on update. It only changes
        // when an article is selected.
        _articuloVersionCargada = value.Version;
        AplicacionesFormulario.Clear();
        // Shown sorted by brand and then model. The same instances are added, but in a separate
        // collection, so removing them here leaves value.Aplicaciones unchanged until the next
        // save.
        foreach (AplicacionArticulo aplicacion in value.Aplicaciones.OrderBy(a => a.Marca).ThenBy(a => a.Modelo))
        {
            AplicacionesFormulario.Add(aplicacion);
        }
    }

    // Cambiar el filtro recarga la tabla sola (igual que «Buscar»). El filtro jamás
    // toca el formulario: la pieza abierta y los campos a medias se conservan.
    partial void OnBusquedaChanged(string value)
    {
        _ctsBusqueda?.Cancel();                         // Anula la búsqueda en curso
        _ctsBusqueda = new CancellationTokenSource();   // (si no tardó, este Cancel no cuesta nada)
        // Not awaited, so the property setter returns at once. Cancellation shows up inside
        // DebounceCargarAsync, which catches it.
        DebounceCargarAsync(_ctsBusqueda.Token);
    }
    partial void OnAlmacenFiltroChanged(Almacen? value) =>
        CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);
    /// <summary>
    /// EsEdicionArticulo is computed, so its change notification has to be raised by hand.
    /// </summary>
    partial void OnArticuloIdEdicionChanged(int value) => OnPropertyChanged(nameof(EsEdicionArticulo));
    partial void OnCategoriaFiltroChanged(string? value) =>
        CargaDatos.EnColaAsync(CargarAsync, fallo => Mensaje = fallo);

    // La herramienta de escaneo busca un Nº de serie y dice en qué OT se usó.
    [RelayCommand]
    private Task BuscarSerieAsync() => CargaDatos.EnColaAsync(async () =>
    {
        string? numero = BusquedaSerie?.Trim();
        // Trimming first means a null, empty or blank entry all get the same prompt.
        if (string.IsNullOrWhiteSpace(numero))
        {
            Mensaje = "Escribe el número de serie a buscar.";
            return;
        }
        var ns = await _movRepo.BuscarNumeroSerieAsync(numero);
        if (ns is null)
        {
            Mensaje = $"No hay ningún número de serie «{numero}» registrado.";
            return;
        }
        // Any other enum value is shown by its name.
        string estado = ns.Estado switch
        {
            EstadoNumeroSerie.EnStock => "en stock",
            EstadoNumeroSerie.Usado => "usado",
            EstadoNumeroSerie.Devuelto => "devuelto",
            _ => ns.Estado.ToString()
        };
        Mensaje = $"Nº {ns.Numero}: {ns.Articulo?.Descripcion} ({ns.Articulo?.Referencia}) — " +
                  $"entró el {ns.FechaIngreso:dd/MM/yyyy}, estado: {estado}" +
                  (ns.OrdenTrabajoId is { } ot ? $", consumido en la OT #{ot}" : "") + ".";
    }, fallo => Mensaje = fallo);

    [RelayCommand]
    private Task GuardarArticuloAsync() => CargaDatos.EnColaAsync(GuardarArticuloInternoAsync, fallo => Mensaje = fallo);

    private async Task GuardarArticuloInternoAsync()
    {
        if (string.IsNullOrWhiteSpace(ReferenciaFormulario))
        {
            Mensaje = "La referencia es obligatoria.";
            return;
        }

        // Pares (marca, modelo) de la lista temporal de aplicaciones. Se persisten
        // de golpe (alta o edición) tras guardar el artículo para conocer su Id.
        List<(string Marca, string? Modelo)> aplicaciones = AplicacionesFormulario
            .Select(a => (a.Marca, a.Modelo))
            .ToList();

        // A blank category is stored as null, not as an empty string.
        string? categoria = string.IsNullOrWhiteSpace(CategoriaFormulario)
            ? null
            : CategoriaFormulario!.Trim();

        // Id 0 means a new article, the same rule EsEdicionArticulo uses.
        if (ArticuloIdEdicion == 0)
        {
            Articulo creado = await _articuloRepo.CrearAsync(new Articulo
            {
                Referencia = ReferenciaFormulario,
                Descripcion = DescripcionFormulario,
                Categoria = categoria,
                PrecioCoste = PrecioCosteFormulario,
                PrecioVenta = PrecioVentaFormulario,
                TipoIVA = TipoIVAFormulario,
                StockActual = StockActualFormulario,
                StockMinimo = StockMinimoFormulario,
                AlmacenId = AlmacenFormulario?.Id,
                ProveedorId = ProveedorFormulario?.Id
            }, _session.UsuarioActual?.Id);
            // Runs after CrearAsync because it needs the Id assigned to the new article.
            await _articuloRepo.ReemplazarAplicacionesAsync(creado.Id, aplicaciones);
            Mensaje = "Artículo creado correctamente.";
        }
        else
        {
            // Comprueba que no lo haya eliminado otro puesto mientras se
            // editaba, y guarda con control de concurrencia optimista.
            Articulo? existente = await _articuloRepo.ObtenerAsync(ArticuloIdEdicion);
            // The form keeps its contents; only the listing is reloaded.
            if (existente is null)
            {
                Mensaje = "Este artículo ya no existe (eliminado desde otro puesto). Se recarga el catálogo.";
                await CargarAsync();
                return;
            }

            existente.Referencia = ReferenciaFormulario;
            existente.Descripcion = DescripcionFormulario;
            existente.Categoria = categoria;
            existente.PrecioCoste = PrecioCosteFormulario;
            existente.PrecioVenta = PrecioVentaFormulario;
            existente.TipoIVA = TipoIVAFormulario;
            // StockActualFormulario is used only when creating. On edit the stored stock is kept,
            // and stock changes go through AjustarStockAsync.
            existente.StockMinimo = StockMinimoFormulario;
            existente.AlmacenId = AlmacenFormulario?.Id;
            existente.ProveedorId = ProveedorFormulario?.Id;

            try
            {
                // Passes the version captured when the article was put into the form, not the
                // version just read into existente. This is what lets a save made from another
                // station in the meantime be detected.
                await _articuloRepo.ActualizarAsync(existente, _articuloVersionCargada);
                await _articuloRepo.ReemplazarAplicacionesAsync(existente.Id, aplicaciones);
                Mensaje = "Artículo actualizado correctamente.";
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                Mensaje = "Otro usuario modificó este artículo (o se vendió stock) mientras lo editabas. " +
                          "Se han recargado sus datos; revisa y vuelve a guardar.";
                await CargarAsync();
                // Reselecting by Id reloads the form with the fresh data and its new Version. If
                // the article is no longer in the filtered listing, the result is null and the
                // form is cleared.
                ArticuloSeleccionado = Articulos.FirstOrDefault(a => a.Id == existente.Id);
                return;
            }
        }

        // Categories are reloaded because the saved article may carry a newly typed category.
        await CargarCategoriasAsync();
        await CargarAsync();
        await CargarAlertasAsync();
        // When a row was selected, clearing it also clears the form through
        // OnArticuloSeleccionadoChanged.
        ArticuloSeleccionado = null;
    }

    [RelayCommand]
    private async Task EliminarArticuloAsync()
    {
        if (ArticuloIdEdicion == 0)
        {
            Mensaje = "Selecciona primero un artículo.";
            return;
        }

        // Si el artículo aparece en alguna orden de trabajo, NO se borra
        // (su HistorialPrecio se "vaciaría" en silencio forzando el precio the OT a 0).
        // En su lugar se ofrece desactivarlo: deja de aparecer en los listados pero las OTs
        // conservan su artículo y su precio intactos.
        if (await _articuloRepo.EstaUsadoEnOrdenesAsync(ArticuloIdEdicion))
        {
            var opcion = System.Windows.MessageBox.Show(
                "Este artículo ya aparece en órdenes de trabajo, así que no se puede borrar sin afectar a esos documentos.\n\n" +
                "¿Marcarlo como INACTIVO? Dejará de aparecer en el listado y en la venta, pero las órdenes ya guardadas conservarán su artículo y su precio.",
                "Artículo en uso",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
            if (opcion != System.Windows.MessageBoxResult.Yes) return;

            // The article is deactivated rather than deleted, so the work orders keep their
            // reference.
            await _articuloRepo.DesactivarAsync(ArticuloIdEdicion);
            Mensaje = "Artículo marcado como inactivo (las órdenes de trabajo conservan su artículo y su precio).";
            await CargarAsync();
            ArticuloSeleccionado = null;
            return;
        }

        // Sin uso en ninguna orden: se puede borrar de verdad. Si por una carrera aparece uso
        // entre la comprobación y el borrado, el repositorio lanza CascadaProtegidaException.
        var respuesta = System.Windows.MessageBox.Show(
            "El artículo se borrará de forma definitiva, junto con su Nº de pieza, aplicaciones e historial de stock. ¿Continuar?",
            "Eliminar artículo",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (respuesta != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            await _articuloRepo.EliminarAsync(ArticuloIdEdicion);
        }
        catch (Taller.Data.CascadaProtegidaException ex)
        {
            Mensaje = ex.Message;   // «Marca el artículo como inactivo…» se ve en la barra de estado
            return;
        }

        Mensaje = "Artículo eliminado.";
        await CargarAsync();
        // After a delete the form moves to the first active article, or is cleared if there is
        // none.
        ArticuloSeleccionado = Articulos.FirstOrDefault(a => a.Activo);
    }

    [RelayCommand]
    private Task GenerarQRAsync() => CargaDatos.EnColaAsync(async () =>
    {
        if (ArticuloIdEdicion == 0)
        {
            Mensaje = "Selecciona primero un artículo.";
            return;
        }
        string ruta = await _articuloRepo.GenerarCodigoQRAsync(ArticuloIdEdicion);
        // The path comes from the repository and is shown as-is.
        Mensaje = $"Código QR generado en {ruta}.";
        // Refresca el listado (y por tanto la vista previa) para
        // que el PNG recién generado se vea en la grilla sin tener que pulsar Buscar.
        await CargarAsync();
    }, fallo => Mensaje = fallo);

    [RelayCommand]
    private Task AjustarStockAsync() => CargaDatos.EnColaAsync(AjustarStockInternoAsync, fallo => Mensaje = fallo);

    private async Task AjustarStockInternoAsync()
    {
        if (ArticuloIdEdicion == 0)
        {
            Mensaje = "Selecciona primero un artículo.";
            return;
        }
        // A zero adjustment would change nothing, so it is rejected before calling the repository.
        if (CantidadAjuste == 0)
        {
            Mensaje = "Indica una cantidad distinta de cero.";
            return;
        }

        var delta = await _articuloRepo.AjustarStockAsync(
            ArticuloIdEdicion, CantidadAjuste, MotivoAjuste ?? string.Empty, _session.UsuarioActual?.Id);

        if (delta is null)
        {
            // null: el artículo ya no existe.
            Mensaje = "No se pudo ajustar: el artículo ya no existe (¿eliminado desde otro puesto?).";
        }
        else if (Math.Abs(delta.Value) < Math.Abs(CantidadAjuste))
        {
            // The format 0.## drops trailing zeros, so 2.50 prints as "2.5".
            Mensaje = $"Stock ajustado, pero solo {Math.Abs(delta.Value):0.##} de {Math.Abs(CantidadAjuste):0.##} " +
                      "(no había más existencias que descontar).";
        }
        else
        {
            Mensaje = "Stock ajustado correctamente.";
        }
        // Resetting to 0 means a second click is stopped by the zero check instead of applying the
        // same adjustment again.
        CantidadAjuste = 0;
        MotivoAjuste = null;

        await CargarAsync();
        await CargarAlertasAsync();
        // Reselecciona por Id: la instancia de antes quedó desfasada (stock viejo).
        ArticuloSeleccionado = Articulos.FirstOrDefault(a => a.Id == ArticuloIdEdicion);
    }

    /// <summary>
    /// Vuelve el formulario de alta/edición a su estado inicial.
    /// Cubre campos editables y de solo lectura para dejar la pantalla limpia.
    /// </summary>
    private void LimpiarFormulario()
    {
        // Setting 0 switches the form to creation mode, so the next save creates a new article.
        ArticuloIdEdicion = 0;
        ReferenciaFormulario = string.Empty;
        DescripcionFormulario = string.Empty;
        CategoriaFormulario = null;
        PrecioCosteFormulario = 0;
        PrecioVentaFormulario = 0;
        // Must match the field's initial value of 21, so a cleared form looks the same as a fresh
        // one.
        TipoIVAFormulario = 21m;
        StockActualFormulario = 0;
        StockMinimoFormulario = 0;
        AlmacenFormulario = null;
        ProveedorFormulario = null;
        AplicacionesFormulario.Clear();
        NuevaAplicacionMarca = string.Empty;
        NuevaAplicacionModelo = string.Empty;
    }
}
