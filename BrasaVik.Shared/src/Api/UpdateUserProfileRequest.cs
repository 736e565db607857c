/*
 * Mutable request whose optional Industry value fails data-annotation validation when longer than
 * 256 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace BrasaVik.Shared.Api;

public sealed class UpdateUserProfileRequest
{
    [StringLength(256)]
    public string? Industry { get; set; }
}
