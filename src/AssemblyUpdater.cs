/*
 * Stamps one version string onto every project in a folder tree by rewriting AssemblyInfo.cs
 * attributes, Android manifests, iOS Info.plist files and csproj files in place. UpdateVersion is
 * the single entry point. It walks these file kinds in a fixed order and hands plist and csproj
 * edits to the private helpers, while AssemblyInfo lines go through Utility.GetStr, which swaps
 * the text between a line's first two quotes. No state is kept between calls; each file is loaded,
 * edited and saved on its own. The version must be accepted by Version.Parse, because the manifest
 * and plist steps parse it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace VersionUpdater
{
    public static class AssemblyUpdater
    {
        public static void UpdateVersion(string folder, string version)
        {
            // This outer catch prints the failure and rethrows it, so the run ends in an error. Any
            // exception ends every later step, so one broken manifest or csproj leaves the rest of
            // the tree unstamped.
            try
            {
                //取得assemblyinfo.cs
                var assemblyInfos =
                    Directory.GetFiles(folder, "AssemblyInfo.cs", SearchOption.AllDirectories)
                        .Where(x => x.Contains("Properties"))
                        .ToArray();

                // The filter above keeps any path whose full text contains Properties anywhere,
                // not just files directly inside a Properties folder.
                foreach (var fileName in assemblyInfos)
                {
                    if (File.Exists(fileName))
                    {
                        var assemblyStrBuilder = new StringBuilder();

                        //读取文件内容进行替换
                        string assemblyStr;
                        // The whole file is read and its stream closed before it is reopened with
                        // FileMode.Create, which truncates it, so the content has to be held in
                        // assemblyStr first.
                        using (
                            var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read)
                            )
                        {
                            using (var sr = new StreamReader(fs))
                            {
                                while (true)
                                {
                                    var line = sr.ReadLine();
                                    if (line == null)
                                        break;
                                    if (line.Contains("assembly: AssemblyVersion"))
                                    {
                                        line = Utility.GetStr(line, version); 
                                    }

                                    if (line.Contains("assembly: AssemblyFileVersion"))
                                    {
                                        line = Utility.GetStr(line, version);
                                    }

                                    // The remaining attributes get fixed literal values, not
                                    // anything derived from the version argument.
                                    if (line.Contains("assembly: AssemblyDescription"))
                                    {
                                        line = Utility.GetStr(line, "Powered by ALSAREN");
                                    }

                                    if (line.Contains("assembly: AssemblyCompany"))
                                    {
                                        line = Utility.GetStr(line, "ALSAREN Technology (Suzhou) Co. Ltd.");
                                    }

                                    if (line.Contains("assembly: AssemblyProduct"))
                                    {
                                        line = Utility.GetStr(line, "ALSAREN vCloud System");
                                    }

                                    if (line.Contains("assembly: AssemblyCopyright"))
                                    {
                                        line = Utility.GetStr(line, "Copyright © ALSAREN 2018");
                                    }

                                    if (line.Contains("assembly: AssemblyTrademark"))
                                    {
                                        line = Utility.GetStr(line, "ALSAREN");
                                    }

                                    // AppendLine ends every line, the last included, with
                                    // Environment.NewLine, so the saved file uses that line ending
                                    // throughout.
                                    assemblyStrBuilder.AppendLine(line);
                                }
                                assemblyStr = assemblyStrBuilder.ToString();
                            }
                        }

                        //修改文件内容
                        using (
                            var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write)
                            )
                        {
                            // Encoding.UTF8 makes StreamWriter emit a byte order mark, so the
                            // rewritten file starts with one whether or not the original did.
                            using (var sw = new StreamWriter(fs, Encoding.UTF8))
                            {
                                sw.Write(assemblyStr);
                            }
                        }
                    }
                }

                //取得AndroidManifest.xml
                var androidManifestFiles =
                   Directory.GetFiles(folder, "AndroidManifest.xml", SearchOption.AllDirectories)
                       .Where(x => x.Contains("Properties"))
                       .ToArray();

                foreach (var file in androidManifestFiles)
                {
                    //修改版本
                    if (File.Exists(file))
                    {
                        var androidManifest = new XmlDocument();
                        androidManifest.Load(file);
                        // A bare name in SelectSingleNode is matched against the document's
                        // top-level element, so manifest must be the root element.
                        var rootEle = androidManifest.SelectSingleNode("manifest");
                        if (rootEle != null && rootEle.Attributes != null)
                        {
                            // Version.Parse throws on a malformed string, and with no inner catch
                            // here that ends the whole run through the outer catch.
                            var newVersion = Version.Parse(version);
                            // An attribute the manifest lacks is not added. A version without a
                            // revision keeps the existing versionCode.
                            if (newVersion.Revision >= 0)
                            {
                                rootEle.Attributes["android:versionCode"]?.Value = newVersion.Revision.ToString();
                            }
                            // versionName takes the full string as given, for example 1.2.3.45.
                            rootEle.Attributes["android:versionName"]?.Value = version;
                        }
                        // The file is saved even when no manifest root was found, so XmlDocument
                        // re-serializes it anyway.
                        androidManifest.Save(file);
                    }

                }

                //取得Info.plist
                var iosInfoFiles = Directory.GetFiles(folder, "Info.plist", SearchOption.AllDirectories);

                // Info.plist files are not filtered by path, and unlike the manifest loop a
                // failure here is caught per file, printed, and the loop moves on to the next
                // plist.
                foreach (var file in iosInfoFiles)
                {
                    try
                    {
                        //修改版本
                        if (File.Exists(file))
                        {
                            var infoPlist = new XmlDocument();
                            infoPlist.Load(file);
                            var rootEle = infoPlist.SelectSingleNode("plist");
                            if (rootEle != null)
                            {
                                // dict is null when plist has no dict child; SetVersion then does
                                // nothing and the file is still saved.
                                var dict = rootEle.SelectSingleNode("dict");
                                SetVersion(version, dict, "CFBundleVersion");
                                SetVersion(version, dict, "CFBundleShortVersionString");
                            }

                            infoPlist.Save(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"load XML[{file}] err:{ex}");
                    }
                }

                //取得Core.csproj
                var coreProjectFiles = Directory.GetFiles(folder, "*.Core.csproj", SearchOption.AllDirectories);
                // Core and Management projects also match *.csproj below, so one whose first
                // PropertyGroup targets netstandard is edited again by
                // UpdateStandardProjectVersion.
                UpdateFileVersion(version, coreProjectFiles);

                //取得Management.csproj
                var managementProjectFiles = Directory.GetFiles(folder, "*.Management.csproj", SearchOption.AllDirectories);
                UpdateFileVersion(version, managementProjectFiles);

                //取得所有标准类库及可执行程序
                var allStandardProjects = Directory.GetFiles(folder, "*.csproj", SearchOption.AllDirectories);
                UpdateStandardProjectVersion(version, allStandardProjects);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + e.StackTrace);
                throw;
            }
        }


        /// <summary>
        /// 更新连接服务程序的版本
        /// </summary>
        static void UpdateFileVersion(string version, string[] files)
        {
            foreach (var file in files)
            {
                if (File.Exists(file))
                {
                    var projectDoc = new XmlDocument();
                    projectDoc.Load(file);
                    // An unprefixed XPath name matches only elements in no namespace, so a Project
                    // root that declares an xmlns is not found and the file is saved without
                    // edits.
                    var projectNode = projectDoc.SelectSingleNode("Project");
                    if (projectNode != null)
                    {
                        // Every PropertyGroup is visited, so conditional groups for separate
                        // configurations all receive the version; missing AssemblyVersion or
                        // Version elements are not created.
                        var propertyNodeList = projectNode.SelectNodes("PropertyGroup");
                        if (propertyNodeList != null && propertyNodeList.Count > 0)
                        {
                            foreach (XmlNode propertyNode in propertyNodeList)
                            {
                                var assemblyVersionNode = propertyNode.SelectSingleNode("AssemblyVersion");
                                if (assemblyVersionNode != null)
                                {
                                    assemblyVersionNode.InnerText = version;
                                }
                                var versionNode = propertyNode.SelectSingleNode("Version");
                                if (versionNode != null)
                                {
                                    versionNode.InnerText = version;
                                }
                            }
                        }
                    }
                    projectDoc.Save(file);
                }
            }
        }

        /// <summary>
        /// 更新标准项目的版本
        /// </summary>
        static void UpdateStandardProjectVersion(string version, string[] files)
        {
            foreach (var file in files)
            {
                if (File.Exists(file))
                {
                    var projectDoc = new XmlDocument();
                    projectDoc.Load(file);
                    var projectNode = projectDoc.SelectSingleNode("Project");
                    if (projectNode != null)
                    {
                        // Only the first PropertyGroup is inspected, so a TargetFramework in a
                        // later group, or a project using the plural TargetFrameworks, is left
                        // alone.
                        var propertyNode = projectNode.SelectSingleNode("PropertyGroup");
                        if (propertyNode != null)
                        {
                            var frameworkNode = propertyNode.SelectSingleNode("TargetFramework");
                            // The prefix test means netstandard2.0 matches while net6.0 or
                            // netcoreapp3.1 do not.
                            if (frameworkNode != null && frameworkNode.InnerText.StartsWith("netstandard"))
                            {
                                var versionNode = propertyNode.SelectSingleNode("Version");
                                if (versionNode == null)
                                {
                                    // Unlike UpdateFileVersion, a missing Version element is
                                    // created and appended to the end of that group.
                                    versionNode = projectDoc.CreateElement("Version");
                                    propertyNode.AppendChild(versionNode);
                                }
                                versionNode.InnerText = version;
                            }
                        }
                    }
                    projectDoc.Save(file);
                }
            }
        }


        /// <summary>
        /// Writes the version into the node that follows a plist key element, relying on the plist
        /// layout where each key is immediately followed by its value sibling.
        /// </summary>
        static void SetVersion(string version, XmlNode dict, string fieldNeedToSetVersion)
        {
            var index = 0;
            if (dict != null)
            {
                foreach (XmlNode item in dict.ChildNodes)
                {
                    // index is incremented before the break, so on a match it points one past the
                    // key: with children key CFBundleVersion at 0 and string 1.0 at 1, a match at
                    // 0 leaves index 1.
                    index++;
                    if (item.InnerText == fieldNeedToSetVersion)
                    {
                        break;
                    }
                }

                // If no child matches, index ends equal to the child count, ChildNodes[index]
                // yields null, and the assignment throws; the per-file catch in UpdateVersion
                // prints that error.
                var newVersion = Version.Parse(version);
                dict.ChildNodes[index].InnerText = string.Format("{0}.{1}.{2}", newVersion.Major, newVersion.Minor, Math.Max(newVersion.Build, 0));
            }
        }
    }
}
