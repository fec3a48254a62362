using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Taller.Domain;

namespace Taller.Data;

/// <summary>Fila del listado de personas: une operarios + usuarios con sus permisos.</summary>
public record PersonaFila(
    int? UsuarioId,
    int? OperarioId,
    string Nombre,
    string? NombreUsuario,
    RolUsuario? Rol,
    bool TieneAcceso,
    bool EsOperario,
    bool Activo,
    decimal CostoHora,
    decimal PrecioHoraVenta,
    decimal HorasJornada,
    string? PermisosCsv);

/// <summary>Datos completos para abrir una persona en edición.</summary>
public record PersonaEdicion(
    int? UsuarioId,
    int? OperarioId,
    string Nombre,
    bool DarAcceso,
    string? NombreUsuario,
    string? PasswordPlano,
    RolUsuario Rol,
    string? PermisosCsv,
    bool EsOperario,
    decimal CostoHora,
    decimal PrecioHoraVenta,
    decimal HorasJornada);
