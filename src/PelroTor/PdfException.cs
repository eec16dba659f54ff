/*
 * Exception type that adds nothing beyond carrying a message string.
 */
using System;

namespace PelroTor {
    internal sealed class PdfException : Exception { public PdfException(string m) : base(m) {} }
}
