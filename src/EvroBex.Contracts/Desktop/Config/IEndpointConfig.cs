/*
 * Exposes an environment name and seven read-only service URL strings, leaving their source to
 * implementers.
 */
using System;

namespace EvroBex.Contracts.Desktop.Config
{
    public interface IEndpointConfig
    {
        string Environment { get; }

        string LogDumperUrl { get; }

        string UpdateServerUrl { get; }

        string ApiUrl { get; }

        string DirectApiUrl { get; }

        string FreebirdUrl { get; }

        string ChatUrl { get; }

        string FilePusherUrl { get; }
    }
}
