/*
 * Describes the application-wide services: clipboard, license, theme, compute and render contexts,
 * external hosts, product identity strings and standard file locations. It also has events for
 * compute context lifetime and theme changes.
 */
using Octopus.Colori.Core.Share;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using System;
using System.Collections.Generic;

namespace Octopus.Colori.Core
{
    public interface IApplication
    {
        IClipboard Clipboard { get; set; }
        ILicense License { get; }
        ITheme Theme { get; set; }

        IContext ComputeContext { get; }

        /// <summary>
        /// These let holders of GPU resources react when the compute context is created or torn
        /// down.
        /// </summary>
        event EventHandler<IContext> ComputeContextCreated;
        event EventHandler<IContext> ComputeContextDestroyed;

        GPU.Render.IContext RenderContext { get; }

        IReadOnlyCollection<IExternalHost> ExternalHosts { get; }

        string ProductId { get; }

        string ProductName { get; }

        string ProductVersion { get; }

        string ProductBuildVersion { get; }

        string ProductCopyright { get; }

        Hosts Hosts { get; }

        System.Uri LocalApplicationDataPath { get; }

        System.Uri LogPath { get; }

        System.Uri SessionJsonPath { get; }

        event EventHandler<ITheme> ThemeChanged;
    }
}
