namespace Taller.App.Services;

using Microsoft.Extensions.DependencyInjection;

/// <summary>Crea un ámbito de servicios por cada pantalla. Al abrir una nueva, cierra
/// los ámbitos de las pantallas que ya no existen, para que no se acumulen.</summary>
public sealed class AmbitosDePantalla
{
    private readonly IServiceProvider _raiz;
    /// <summary>
    /// The weak reference keeps this list from holding a screen alive, while the scope stays
    /// referenced until its screen is collected.
    /// </summary>
    private readonly List<(WeakReference Pantalla, IServiceScope Ambito)> _vivos = new();

    public AmbitosDePantalla(IServiceProvider raiz) => _raiz = raiz;

    public int AmbitosAbiertos { get { lock (_vivos) return _vivos.Count; } }

    public T Crear<T>() where T : notnull
    {
        lock (_vivos)
        {
            // Collected screens are only swept when a new one opens; this nested lock is fine
            // because Monitor locks are reentrant.
            CerrarLosDePantallasQueYaNoExisten();
            var ambito = _raiz.CreateScope();
            var pantalla = ambito.ServiceProvider.GetRequiredService<T>();
            _vivos.Add((new WeakReference(pantalla), ambito));
            return pantalla;
        }
    }

    /// <summary>Quita y cierra los ámbitos cuya pantalla ya fue recolectada. Sin esto,
    /// cada pantalla cerrada dejaba un ámbito vivo con su DbContext sin liberar
    /// para toda la sesión.</summary>
    public void CerrarLosDePantallasQueYaNoExisten()
    {
        lock (_vivos)
        {
            // Walking backwards keeps RemoveAt from shifting entries not yet checked.
            for (var i = _vivos.Count - 1; i >= 0; i--)
            {
                if (!_vivos[i].Pantalla.IsAlive)
                {
                    _vivos[i].Ambito.Dispose();
                    _vivos.RemoveAt(i);
                }
            }
        }
    }
}
