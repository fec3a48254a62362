using System;
using Taller.Domain;

namespace Taller.App.Services
{
    /// <summary>Error de validación del alta rápida (mensaje listo para mostrar al usuario).</summary>
    public class EntradaRapidaException : Exception
    {
        /// <summary>
        /// The message becomes Exception.Message unchanged, and the user sees it as is, so callers
        /// must pass finished, readable text.
        /// </summary>
        public EntradaRapidaException(string mensaje) : base(mensaje) { }
    }

    /// <summary>Datos del formulario de entrada rápida.</summary>
    public record DatosEntradaRapida(
        string Matricula,
        string? Marca,
        string? Modelo,
        int? Anio,
        int Km,
        string? ClienteNombre,
        string? ClienteTelefono,
        string? ClienteEmail,
        string? Descripcion,
        int? VehiculoExistenteId = null,
        string? ClienteNif = null);
}
