/*
 * Broad file categories, with Other for files that have no specific kind.
 */
namespace SydaFen.Services;

public enum FileCategory { Image, Document, Archive, Shortcut, Other }
