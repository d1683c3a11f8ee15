/*
 * Interfaces describing a document site: the web API client settings, plus any number of sources,
 * each giving source, rejected and backup folders and a document state id.
 */
using System.Collections.Generic;
using JaldaLin.Application.WebApi;

namespace SaveToJaldaLin.Uploader.Configuration;

public interface IDocumentSiteConfiguration
{
    WebApiClientConfiguration WebApiClientConfiguration { get; }

    IEnumerable<IDocumentSiteSourceConfiguration> SourceConfigurations { get; }
}

public interface IDocumentSiteSourceConfiguration
{
    string SourceFolder { get; }

    string RejectedFolder { get; }

    string BackupFolder { get; }

    string DocumentStateId { get; }
}
