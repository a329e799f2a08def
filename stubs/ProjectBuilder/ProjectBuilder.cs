// Stand-in for the IDE's project builder assembly, whose namespace the wizard plug-in's Step1
// imports: it opens a project file and gives access to the project's I/O server and screen
// parameter files.
using System;
using System.IO;
using OPCUAViewModel;
using ScreenParametersSettings.Documents;

namespace MoviconNextBuilder
{
    public class ProjectBuilder
    {
        /// <summary>
        /// The open project; null until Init has opened an existing project file.
        /// </summary>
        public Uri Project { get; private set; }

        public IODataServer IODataServer { get; private set; }

        public ParametersContainer ParametersContainer { get; private set; }

        /// <summary>
        /// Opens the project. Its files lie in the folder named after the project beside the project
        /// file: the I/O server in UFUAServer\Server.UFUAServer, screen parameters in
        /// ScreenParameters.
        /// </summary>
        public void Init(Uri project, object options)
        {
            Project = null;
            if (!project.IsFile || !File.Exists(project.LocalPath))
                return;
            string root = Path.Combine(Path.GetDirectoryName(project.LocalPath), Path.GetFileNameWithoutExtension(project.LocalPath).TrimEnd());
            IODataServer = new IODataServer(Path.Combine(root, "UFUAServer", "Server.UFUAServer"));
            ParametersContainer = new ParametersContainer(Path.Combine(root, "ScreenParameters"));
            Project = project;
        }
    }
}
