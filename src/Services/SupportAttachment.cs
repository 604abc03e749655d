namespace SELVILOR.App.Services;

/// <summary>
/// A file sent with a support request, read into memory when it was picked. Kind is "screenshot"
/// for an image and "attachment" for any other file.
/// </summary>
internal sealed record SupportAttachment(string FileName, string ContentType, byte[] Data, string Kind);
