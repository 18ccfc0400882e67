/*
 * Pairs a list of duplicate assets with the reason they were grouped.
 */
namespace PelveNor.Core.Models;

public record DuplicateGroup(List<DuplicateAsset> Assets, DuplicateReason Reason);
