/*
 * Describes one program release: the program and platform it targets, each as a byte code and as a
 * name or code string, its version text and match string, release and eligibility dates, flags for
 * prerelease, major, agent download and license embedding, and its download names and release
 * notes location.
 */
using System;


namespace MagHubShared.Data_Transfer_Objects
{
    public class ProgramReleaseDTO
    {

        public int Id { get; set; }

        public string Description { get; set; }

        public byte Program { get; set; }

        public string ProgramCode { get; set; }

        public byte Platform { get; set; }

        public string PlatformName { get; set; }

        public string VersionNumber { get; set; }

        public string VersionMatchString { get; set; }

        public DateTime ReleaseDate { get; set; }

        public DateTime EligibilityDate { get; set; }

        public bool Prerelease { get; set; }


        public bool Major { get; set; }

        public bool OkForAgentDownload { get; set; }

        public bool EmbedLicense { get; set; }

        public string PublicDownloadName { get; set; }

        public string PrivateDownloadTemplate { get; set; }

        public string ReleaseNotesUrl { get; set; }
    }
}
