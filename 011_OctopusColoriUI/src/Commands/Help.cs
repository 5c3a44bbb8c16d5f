/*
 * Runs the help action chosen by a string parameter. It can open the release notes in a browser,
 * show render or compute API details in a popup, reveal the log folder, or show the about popup.
 * Unknown strings and non-string parameters do nothing.
 */
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    public class Help :
        AsyncCommand,
        ICommand
    {
        public event EventHandler? CanExecuteChanged;

        private Windows.IProjectWindow Window { get; }

        public Help(Windows.IProjectWindow window)
        {
            this.Window = window;
        }

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        protected async override Task ExecuteAsync(object? parameter)
        {
            if (parameter is string param)
            {
                switch (param)
                {
                    case "releasenotes":
                    {
                        // The release-notes address includes the current product version, so the
                        // page opens at that version's section.
                        var uri = new Uri($"https://www.vendor.example/wiki/index.php/Colori_User_Guide#What.27s_new_in_{App.Instance.ProductVersion}");
                        await this.Window.OpenBrowserAsync(uri);
                        break;
                    }
                    case "opengl":
                        // Display OpenGL info
                        if (App.Instance.RenderContext is var glContext and not null)
                        {
                            string versionInfo = "Version: " + glContext.ApiVersion;
                            versionInfo += "\nRenderer: " + glContext.ApiRenderer;
                            versionInfo += "\nVendor: " + glContext.ApiVendor;
                            // The popup appears only when the render API is OpenGL; for any other
                            // API the assembled text is not shown.
                            if (glContext.Api == Octopus.Colori.GPU.Render.Api.OpenGL)
                            {
                                versionInfo += "\nGLSL version: " + glContext.ApiShadingLanguageVersion;
                                this.Window.ShowPopup(versionInfo, "OpenGL Information");
                            }
                        }

                        break;
                    case "opencl":
                        // Display OpenCL info
                        if (App.Instance.ComputeContext is var clContext and not null)
                        {
                            string versionInfo = $"Version: {clContext.ApiVersion}";
                            versionInfo += $"\nDevice: {clContext.ApiName}";
                            versionInfo += $"\nVendor: {clContext.ApiVendor}";
                            // Only an OpenCL compute context gets a popup, which also lists FP16
                            // support and the largest 3D image size.
                            if (clContext.Api == Octopus.Colori.GPU.Compute.Api.OpenCL)
                            {
                                versionInfo += $"\n\nFP16 Support: {clContext.ApiSupportsFp16}";
                                versionInfo += $"\nMax 3D Image size: {clContext.ApiMaxImageDimensions3D}";
                                this.Window.ShowPopup(versionInfo, "OpenCL Information");
                            }
                        }

                        break;
                    case "logs":
                        // Opens the folder that holds the log file, not the file itself.
                        App.ShowInFileNavigator(System.IO.Path.GetDirectoryName(App.Instance.LogPath.LocalPath)!);
                        break;
                    case "about":
                        // The about popup shows whatever service information the application
                        // reports.
                        this.Window.ShowAboutPopup(App.Instance.GetServiceInformation());
                        break;
                }
            }
        }
    }
}
