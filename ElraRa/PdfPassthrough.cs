using System;
using System.Collections.Generic;
using System.Text;

namespace ElraRa
{
    /// <summary>
    /// Options for composing a PDF-passthrough byte stream.
    /// All fields have sane defaults; override only what you need.
    /// </summary>
    internal class PdfPassthroughOptions
    {
        /// <summary>Job name, sent as @PJL JOB NAME. Defaults to "document.pdf".</summary>
        public string JobName { get; set; }
        /// <summary>Username, sent as @PJL SET USERNAME. Empty/null omits the directive.</summary>
        public string UserName { get; set; }
        /// <summary>Copy count. Defaults to 1.</summary>
        public short Copies { get; set; } = 1;
        /// <summary>True => duplex via @PJL SET DUPLEX.</summary>
        public bool Duplex { get; set; }
        /// <summary>True => send color directive; false => mono directive.</summary>
        public bool Color { get; set; }
        /// <summary>Vendor profile to use for the color/mono rendermode substitution.</summary>
        public PrinterVendorKind Vendor { get; set; } = PrinterVendorKind.Generic;
        /// <summary>
        /// Paper size mode. >0 names the PJL paper (1=Letter, 5=Legal, 9=A4, 8=A3, 3=Ledger).
        /// 0 or negative omits the directive (printer keeps its current default).
        /// </summary>
        public int PaperKind { get; set; }
        /// <summary>If false, returns pdfBytes unchanged (caller is assumed to have already
        /// injected PJL somewhere else).</summary>
        public bool WrapPjl { get; set; } = true;
        /// <summary>
        /// The defaults come from the property initializers: one copy, simplex, mono, Generic
        /// vendor, no paper directive, and PJL wrapping on.
        /// </summary>
        public PdfPassthroughOptions()
        {
        }
    }
    /// <summary>
    /// Per-vendor PJL profile for the color/mono rendermode (and one vendor-specific
    /// monochrome extra). All vendors share the standard
    /// RENDERMODE=COLOR / RENDERMODE=GRAYSCALE via @PJL SET.
    /// </summary>
    internal class PdfPassthroughVendorProfile
    {
        /// <summary>Vendor enum this profile is for.</summary>
        public PrinterVendorKind Vendor { get; }
        /// <summary>PJL directive that picks color rendering (key=value, sent via @PJL SET).</summary>
        public string ColorDirective { get; }
        /// <summary>PJL directive that picks mono/grayscale rendering.</summary>
        public string MonoDirective { get; }
        /// <summary>
        /// True if the vendor's printers accept @PJL ENTER LANGUAGE=PDF.
        /// </summary>
        public bool SupportsPdfEnterLanguage { get; }
        /// <summary>
        /// Any additional vendor-specific mono directive (e.g. KM uses
        /// KCOLORMODE=MONO in addition to the standard RENDERMODE).
        /// Null when the standard RENDERMODE alone is enough.
        /// </summary>
        public string VendorMonoExtra { get; }
        /// <summary>
        /// No argument is validated. Null or empty directives are skipped when the stream is built,
        /// not rejected here.
        /// </summary>
        public PdfPassthroughVendorProfile(PrinterVendorKind vendor, string colorDirective, string monoDirective, bool supportsPdfEnterLanguage, string vendorMonoExtra = null)
        {
            Vendor = vendor;
            ColorDirective = colorDirective;
            MonoDirective = monoDirective;
            SupportsPdfEnterLanguage = supportsPdfEnterLanguage;
            VendorMonoExtra = vendorMonoExtra;
        }
    }
    /// <summary>
    /// Composes a job stream for printing a PDF file straight through the printer's
    /// built-in PDF interpreter (PDF Direct). Builds the standard PJL envelope:
    ///
    ///   &lt;ESC&gt;%-12345X
    ///   @PJL JOB NAME="..."
    ///   @PJL SET USERNAME="..."          (only when a user name is given)
    ///   @PJL SET HOSTLOGINNAME="..."     (only when a user name is given)
    ///   @PJL SET COPIES=n
    ///   @PJL SET DUPLEX=ON|OFF
    ///   @PJL SET BINDING=LONGEDGE       (only when Duplex)
    ///   @PJL SET PAPER=NAMED            (only when PaperKind names a known paper)
    ///   @PJL SET RENDERMODE=COLOR|GRAYSCALE
    ///   @PJL SET [vendor mono extra]     (only for mono jobs on vendors that have one)
    ///   @PJL ENTER LANGUAGE=PDF
    ///   ----- %PDF- stream -----
    ///   &lt;ESC&gt;%-12345X@PJL EOJ
    ///   &lt;ESC&gt;%-12345X
    /// </summary>
    internal static class PdfPassthrough
    {
        /// <summary>
        /// ESC plus UEL forms the Universal Exit Language sequence that opens and closes the PJL
        /// envelope.
        /// </summary>
        internal const byte ESC = 27;
        internal const string UEL = "%-12345X";
        // Vendor profile table.
        private static readonly Dictionary<PrinterVendorKind, PdfPassthroughVendorProfile> VendorProfiles = new Dictionary<PrinterVendorKind, PdfPassthroughVendorProfile>
        {
            {
                PrinterVendorKind.HP,
                new PdfPassthroughVendorProfile(PrinterVendorKind.HP, "RENDERMODE=COLOR", "RENDERMODE=GRAYSCALE", supportsPdfEnterLanguage: true)
            },
            {
                PrinterVendorKind.KonicaMinolta,
                new PdfPassthroughVendorProfile(PrinterVendorKind.KonicaMinolta, "RENDERMODE=COLOR", "RENDERMODE=GRAYSCALE", supportsPdfEnterLanguage: true, vendorMonoExtra: "KCOLORMODE=MONO")
            },
            {
                PrinterVendorKind.Ricoh,
                new PdfPassthroughVendorProfile(PrinterVendorKind.Ricoh, "RENDERMODE=COLOR", "RENDERMODE=GRAYSCALE", supportsPdfEnterLanguage: true, vendorMonoExtra: "GRAYSCALE=BLACKONLY")
            },
            {
                PrinterVendorKind.Xerox,
                new PdfPassthroughVendorProfile(PrinterVendorKind.Xerox, "RENDERMODE=COLOR", "RENDERMODE=GRAYSCALE", supportsPdfEnterLanguage: true, vendorMonoExtra: "DRIVERCOLORSELECT = GRAYSCALE")
            },
            {
                PrinterVendorKind.Kyocera,
                new PdfPassthroughVendorProfile(PrinterVendorKind.Kyocera, "RENDERMODE=COLOR", "RENDERMODE=GRAYSCALE", supportsPdfEnterLanguage: true)
            },
            {
                PrinterVendorKind.Canon,
                new PdfPassthroughVendorProfile(PrinterVendorKind.Canon, "RENDERMODE=COLOR", "RENDERMODE=GRAYSCALE", supportsPdfEnterLanguage: true)
            },
            {
                PrinterVendorKind.Lexmark,
                new PdfPassthroughVendorProfile(PrinterVendorKind.Lexmark, "RENDERMODE=COLOR", "RENDERMODE=GRAYSCALE", supportsPdfEnterLanguage: true)
            },
            {
                PrinterVendorKind.Generic,
                new PdfPassthroughVendorProfile(PrinterVendorKind.Generic, "RENDERMODE=COLOR", "RENDERMODE=GRAYSCALE", supportsPdfEnterLanguage: true)
            }
        };
        // PJL paper-name strings for the @PJL SET PAPER directive. The numeric
        // values are matched to the Windows paper-size constants:
        // 1=Letter, 5=Legal, 9=A4, 8=A3, 3=Ledger.
        private static readonly Dictionary<int, string> PjlPaperNames = new Dictionary<int, string>
        {
            { 1, "LETTER" },
            { 5, "LEGAL" },
            { 9, "A4" },
            { 8, "A3" },
            { 3, "LEDGER" }  // 3 = Tabloid (17x11) in Windows printing constant, but PJL names it LEDGER.
        };
        /// <summary>
        /// Look up a vendor profile. Returns the Generic profile for unknown vendors.
        /// </summary>
        internal static PdfPassthroughVendorProfile GetVendorProfile(PrinterVendorKind vendor)
        {
            // Generic must stay in VendorProfiles. The fallback indexes it directly and would
            // throw if it were removed.
            if (!VendorProfiles.TryGetValue(vendor, out var profile))
                profile = VendorProfiles[PrinterVendorKind.Generic];
            return profile;
        }
        /// <summary>
        /// Resolve a vendor config value to a vendor enum. Returns false
        /// (and leaves vendor at Generic) for blank or unrecognized values so the
        /// caller can fall back to driver-string detection.
        /// </summary>
        internal static bool TryParseVendorKind(string vendorName, out PrinterVendorKind vendor)
        {
            // Generic is set before any return, so callers always get a defined value even on
            // false.
            vendor = PrinterVendorKind.Generic;
            if (string.IsNullOrWhiteSpace(vendorName))
                return false;
            // Matching trims and ignores case. "Auto" is not listed here, so it returns false and
            // leads to driver-based detection.
            switch (vendorName.Trim().ToUpperInvariant())
            {
                case "HP": vendor = PrinterVendorKind.HP; return true;
                case "KONICAMINOLTA": vendor = PrinterVendorKind.KonicaMinolta; return true;
                case "RICOH": vendor = PrinterVendorKind.Ricoh; return true;
                case "XEROX": vendor = PrinterVendorKind.Xerox; return true;
                case "KYOCERA": vendor = PrinterVendorKind.Kyocera; return true;
                case "CANON": vendor = PrinterVendorKind.Canon; return true;
                case "LEXMARK": vendor = PrinterVendorKind.Lexmark; return true;
                case "GENERIC": vendor = PrinterVendorKind.Generic; return true;
                default: return false;
            }
        }
        /// <summary>
        /// Best-effort vendor detect from a driver name or printer model.
        /// Returns Generic when no known vendor token is present.
        /// </summary>
        internal static PrinterVendorKind DetectVendor(string driverName)
        {
            if (string.IsNullOrWhiteSpace(driverName))
                return PrinterVendorKind.Generic;
            // The checks run in a fixed order, so the first match wins. A name that holds both
            // "hp" and another vendor word resolves to HP.
            string lower = driverName.ToLowerInvariant();
            // Match short vendor keywords at word-ish boundaries to avoid e.g. "bookmark" -> KM.
            if (ContainsToken(lower, "hp") || lower.Contains("hewlett"))
                return PrinterVendorKind.HP;
            // The word "konica" or "minolta" matches anywhere. The short "km" must stand alone.
            if (lower.Contains("konica") || lower.Contains("minolta") || ContainsToken(lower, "km"))
                return PrinterVendorKind.KonicaMinolta;
            if (lower.Contains("ricoh"))
                return PrinterVendorKind.Ricoh;
            if (lower.Contains("xerox"))
                return PrinterVendorKind.Xerox;
            if (lower.Contains("kyocera"))
                return PrinterVendorKind.Kyocera;
            if (lower.Contains("canon"))
                return PrinterVendorKind.Canon;
            if (lower.Contains("lexmark"))
                return PrinterVendorKind.Lexmark;
            return PrinterVendorKind.Generic;
        }
        // Return true if `token` appears in haystack with non-letter characters
        // on both sides (or at start/end). Prevents matches inside longer
        // words such as "km" in "bookmark".
        private static bool ContainsToken(string haystack, string token)
        {
            int idx = 0;
            // The search is ordinal because the haystack is already lower-cased, and the culture
            // of the host must not change matching.
            while ((idx = haystack.IndexOf(token, idx, StringComparison.Ordinal)) >= 0)
            {
                bool leftOk = idx == 0 || !char.IsLetter(haystack[idx - 1]);
                int end = idx + token.Length;
                // Only letters block a match, so digits and punctuation count as boundaries.
                // "hp4250" and "hp-laserjet" match "hp", but "hpe" does not.
                bool rightOk = end >= haystack.Length || !char.IsLetter(haystack[end]);
                if (leftOk && rightOk) return true;
                // Advance by one, not by the token length, so overlapping later occurrences are
                // still tested.
                idx++;
            }
            return false;
        }
        private static string StripNonAscii(string value)
        {
            // Null and empty pass through unchanged. The caller treats both as absent.
            if (string.IsNullOrEmpty(value)) return value;
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Only printable ASCII from space (0x20) to tilde (0x7E) is kept. This drops CR,
                // LF and other control characters, so a value cannot end a PJL line early.
                if (c >= 0x20 && c <= 0x7E)
                    sb.Append(c);
            }
            return sb.ToString();
        }
        private static string SanitizeForHeader(string value)
        {
            // Reuse PrinterMarshaller's PJL user-name filter, then drop remaining
            // non-printable-ASCII chars so subsequent ASCII encoding is safe.
            string sanitized = PrinterMarshaller.SanitizeUserNameForPJL(value);
            // After this step, the ASCII encoding below cannot meet a character outside its range.
            return StripNonAscii(sanitized);
        }

        /// <summary>
        /// Entry point. See class-level docs for the output layout.
        /// </summary>
        internal static byte[] BuildJobStream(byte[] pdfBytes, PdfPassthroughOptions options)
        {
            // A null PDF still produces a complete header and trailer around an empty body.
            if (pdfBytes == null) pdfBytes = new byte[0];
            if (options == null) options = new PdfPassthroughOptions();
            // With WrapPjl off, the same array that was passed in is returned, not a copy.
            if (!options.WrapPjl) return pdfBytes;
            PdfPassthroughVendorProfile profile = GetVendorProfile(options.Vendor);
            string jobName = SanitizeForHeader(options.JobName);
            // The fallback is applied after sanitizing, so a name made only of stripped characters
            // also gets "document.pdf".
            if (string.IsNullOrEmpty(jobName)) jobName = "document.pdf";
            string userName = SanitizeForHeader(options.UserName);
            // Zero or negative copy counts become 1, so the printer never receives COPIES=0.
            short copies = options.Copies > 0 ? options.Copies : (short)1;
            // ---- Header ----
            var header = new StringBuilder();
            // The UEL has no line break after it. The first @PJL command follows it directly,
            // which is the form PJL expects.
            header.Append((char)ESC).Append(UEL);
            // The job name sits inside double quotes. It is passed through the user-name filter
            // first, before it goes into the quotes.
            header.Append("@PJL JOB NAME=\"").Append(jobName).Append("\"\r\n");
            if (!string.IsNullOrEmpty(userName))
            {
                header.Append("@PJL SET USERNAME=\"").Append(userName).Append("\"\r\n");
                // Some PDL interpreters require HOSTLOGINNAME for the same value.
                header.Append("@PJL SET HOSTLOGINNAME=\"").Append(userName).Append("\"\r\n");
            }
            header.Append("@PJL SET COPIES=").Append(copies).Append("\r\n");
            // DUPLEX is always sent, including OFF, so a printer whose default is duplex still
            // prints simplex when asked.
            header.Append("@PJL SET DUPLEX=").Append(options.Duplex ? "ON" : "OFF").Append("\r\n");
            if (options.Duplex)
                header.Append("@PJL SET BINDING=LONGEDGE\r\n");
            // Only keys in PjlPaperNames produce a directive. PaperKind 0 (Auto), -1 (Off) and any
            // unknown value all omit it.
            if (PjlPaperNames.TryGetValue(options.PaperKind, out string paper))
                header.Append("@PJL SET PAPER=").Append(paper).Append("\r\n");
            // Color/mono rendermode — generic standard, plus a vendor-specific
            // mono extra where one is needed (KM/Ricoh/Xerox).
            string renderDirective = options.Color ? profile.ColorDirective : profile.MonoDirective;
            // A profile with an empty directive sends no rendermode line instead of a bare "@PJL
            // SET".
            if (!string.IsNullOrEmpty(renderDirective))
                header.Append("@PJL SET ").Append(renderDirective).Append("\r\n");
            // The vendor extra is sent only for mono jobs. It comes after the standard rendermode
            // line.
            if (!options.Color && !string.IsNullOrEmpty(profile.VendorMonoExtra))
                header.Append("@PJL SET ").Append(profile.VendorMonoExtra).Append("\r\n");
            // This must be the last header line. The PDF bytes follow it immediately, with nothing
            // in between.
            header.Append("@PJL ENTER LANGUAGE=PDF\r\n");
            // ASCII is used only for the header, which holds nothing but sanitized text and fixed
            // literals.
            byte[] headerBytes = Encoding.ASCII.GetBytes(header.ToString());
            // ---- Trailer ----
            var trailer = new StringBuilder();
            // Switch back to PJL envelope before EOJ so the printer sees a
            // PJL-mode UEL marker to terminate the job.
            trailer.Append((char)ESC).Append(UEL).Append("@PJL EOJ\r\n");
            // The final UEL with nothing after it leaves the printer back in PJL mode for the next
            // job.
            trailer.Append((char)ESC).Append(UEL);
            byte[] trailerBytes = Encoding.ASCII.GetBytes(trailer.ToString());
            // PDF stream is sent raw — do NOT encode the PDF in ASCII; PDFs may
            // contain compressed streams, fonts, vector data, etc.
            byte[] result = new byte[headerBytes.Length + pdfBytes.Length + trailerBytes.Length];
            // The layout is header, then the raw PDF, then the trailer. Each offset is the sum of
            // the lengths of the parts before it.
            Buffer.BlockCopy(headerBytes, 0, result, 0, headerBytes.Length);
            Buffer.BlockCopy(pdfBytes, 0, result, headerBytes.Length, pdfBytes.Length);
            Buffer.BlockCopy(trailerBytes, 0, result, headerBytes.Length + pdfBytes.Length, trailerBytes.Length);
            return result;
        }

        // ---- Paper-size mode ---------------------------------------------------
        // Maps a paper-size config value to a PdfPassthroughOptions.PaperKind
        // mode. Blank values resolve to 0=Auto; unrecognized values return false
        // (and leave mode at 0=Auto).
        //
        // Mode contract (matches PdfPassthroughOptions.PaperKind):
        //   >0  PJL paper index used by PjlPaperNames (1=Letter, 5=Legal, 9=A4, 8=A3, 3=Ledger)
        //    0  AUTO
        //   -1  OFF   — no @PJL SET PAPER; printer keeps whatever default it has
        internal static readonly string[] KnownPaperSizeConfigValues =
        {
            "Auto", "Off", "Letter", "Legal", "A4", "A3", "Ledger", "Tabloid"
        };

        /// <summary>
        /// Resolve a paper-size config value to a PaperKind mode value.
        /// Empty values resolve to Auto (0); unrecognized values return false with mode 0.
        /// </summary>
        internal static bool TryParsePaperSizeSetting(string value, out int mode)
        {
            // The out value is set before any return, so an unknown value leaves mode at 0 (Auto).
            mode = 0; // default = Auto
            if (string.IsNullOrWhiteSpace(value)) return true;
            switch (value.Trim().ToUpperInvariant())
            {
                case "AUTO": mode = 0; return true;
                // -1 has no key in PjlPaperNames, so Off omits the paper directive just as Auto
                // does.
                case "OFF": mode = -1; return true;
                case "LETTER": mode = 1; return true;
                case "LEGAL": mode = 5; return true;
                case "A4": mode = 9; return true;
                case "A3": mode = 8; return true;
                case "LEDGER": mode = 3; return true;
                // Tabloid and Ledger both map to 3, so they produce the same PAPER=LEDGER line.
                case "TABLOID": mode = 3; return true; // alias of LEDGER
                default: return false;
            }
        }

        /// <summary>
        /// Returns true if a vendor config value is blank or one of the known tokens.
        /// </summary>
        internal static bool IsKnownVendorConfigValue(string vendorName)
        {
            // A blank value counts as known because it means driver-based detection, the same as
            // "Auto".
            if (string.IsNullOrWhiteSpace(vendorName)) return true; // empty = Auto
            // The comparison ignores case but does not trim, so " HP " is rejected here even
            // though TryParseVendorKind would accept it.
            foreach (string known in KnownVendorConfigValues)
                if (string.Equals(known, vendorName, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // Known vendor config values. Auto = driver-based detection; explicit
        // names map to PrinterVendorKind via TryParseVendorKind.
        internal static readonly string[] KnownVendorConfigValues = new string[]
        {
            "Auto",
            "HP",
            "KonicaMinolta",
            "Ricoh",
            "Xerox",
            "Kyocera",
            "Canon",
            "Lexmark",
            "Generic"
        };
    }
}
