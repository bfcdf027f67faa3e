/*
 * Lists every file of one fixed GitHub repository as PatchInfo records by walking its folders
 * through Octokit's contents API, one request per folder. ListContentsOctokit builds a client
 * against s_ApiUrl, and ListFolder fills the shared list depth-first. A failing request throws out
 * of the whole call, so no partial list is returned.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Launcher.Structures;
using Octokit;

namespace Launcher.Extensions
{
    public static class GitHubExt
    {
        private const string c_Owner = "LanbeVia";
        private const string c_Repository = "client";

        /// <summary>
        /// Being public and writable, this can be pointed at another server; each
        /// ListContentsOctokit call reads it when building its client.
        /// </summary>
        public static Uri s_ApiUrl = GitHubClient.GitHubApiUrl;

        public static async Task<List<PatchInfo>> ListContentsOctokit()
        {
            var client = new GitHubClient(new ProductHeaderValue(c_Owner), s_ApiUrl);
            var files = new List<PatchInfo>();
            await ListFolder(client.Repository.Content, null, files);
            return files;
        }

        private static async Task ListFolder(IRepositoryContentsClient p_Contents, string p_Path, List<PatchInfo> p_Files)
        {
            var entries = p_Path == null
                ? await p_Contents.GetAllContents(c_Owner, c_Repository)
                : await p_Contents.GetAllContents(c_Owner, c_Repository, p_Path);

            foreach (RepositoryContent entry in entries)
            {
                // Entries of other types, such as submodules or symlinks, are skipped. Hash holds
                // the git SHA the API reports, not a hash computed here.
                if (entry.Type == ContentType.Dir)
                    await ListFolder(p_Contents, entry.Path, p_Files);
                else if (entry.Type == ContentType.File)
                    p_Files.Add(new PatchInfo { FileName = entry.Path, Hash = entry.Sha, Size = entry.Size, URL = entry.DownloadUrl });
            }
        }
    }
}
