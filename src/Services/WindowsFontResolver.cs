using System;
using System.IO;
using PdfSharp.Fonts;

namespace ForceView.Services
{
    /// <summary>
    /// The core PDFsharp build resolves no fonts by itself. The basic PDF is set in Segoe UI alone,
    /// so every family resolves to one of its four faces in the Windows font folder.
    /// </summary>
    public sealed class WindowsFontResolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            // segoeui, segoeuib (bold), segoeuii (italic) and segoeuiz (bold italic).
            return new FontResolverInfo(bold ? (italic ? "segoeuiz" : "segoeuib") : (italic ? "segoeuii" : "segoeui"));
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), faceName + ".ttf"));
        }
    }
}
