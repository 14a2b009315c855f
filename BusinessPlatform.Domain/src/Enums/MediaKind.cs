/*
 * Kind of stored media: image, document, or Other at 99.
 */
namespace BusinessPlatform.Domain.Enums;
public enum MediaKind { Image = 0, Document = 1, Other = 99 }
