using System;
using ForceView.Models;

namespace ForceView.Services
{
    /// <summary>
    /// Test double for the WPF renderer, which cannot run here: a fixed 1×1 PNG whenever there is a
    /// signature.
    /// </summary>
    public sealed class SignatureImageRenderer
    {
        public static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");

        public byte[] RenderPng(TonnageSignatureInfo signature)
        {
            return Png;
        }
    }
}
