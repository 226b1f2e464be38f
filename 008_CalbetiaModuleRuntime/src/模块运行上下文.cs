/*
 * Builds the module runtime's view of the running release: it resolves the root paths, reads the
 * release manifest, and confirms its origin against either the installer package file or a
 * per-release origin record, including a hash over the manifest text. The module catalog is then
 * validated and loaded into a table keyed by module id. 定义 looks up a module and checks its
 * platform, 验证闭包 walks the dependencies that must be ready before their owner, and 尝试发现 derives
 * the paths from a run directory, returning null on any failure.
 */
namespace Calbetia.ModuleRuntime
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 安全模块运行上下文，经过身份和哈希双重校验确保来源可信。
    /// </summary>
    public sealed class 模块运行上下文
    {
        /// <summary>程序根目录路径。</summary>
        public string 程序根 { get; private set; }

        /// <summary>安全状态根目录路径。</summary>
        public string 状态根 { get; private set; }

        /// <summary>更新核心文件路径。</summary>
        public string 更新核心 { get; private set; }

        /// <summary>当前运行版目录路径。</summary>
        public string 运行目录 { get; private set; }

        /// <summary>发布版本标识。</summary>
        public string 发布版本 { get; private set; }

        /// <summary>发布清单的哈希值。</summary>
        public string 清单哈希 { get; private set; }

        internal Dictionary<string, 模块定义> 模块表 { get; private set; }
        /// <summary>
        /// The manifest hash joined with the fixed platform tag.
        /// </summary>
        internal string 身份 { get { return 清单哈希 + ":windows-x64:"; } }

        public 模块运行上下文(string 程序根, string 状态根, string 运行目录, string 更新核心)
        {
            this.程序根 = System.IO.Path.GetFullPath(程序根);
            this.状态根 = System.IO.Path.GetFullPath(状态根);
            // Trailing separators are removed so the directory can be compared with the program
            // root and with the release slot path.
            this.运行目录 = System.IO.Path.GetFullPath(运行目录).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            this.更新核心 = System.IO.Path.GetFullPath(更新核心);
            string json = 文件规则.读取(System.IO.Path.Combine(this.运行目录, "release.manifest.json"), 16777216L);
            发布描述 发布 = 文件规则.Json.Deserialize<发布描述>(json);
            // A null manifest or an unsafe releaseId is rejected before any path is built from it.
            if (发布 == null || !文件规则.安全标识(发布.releaseId)) throw new System.IO.InvalidDataException("当前版清单无效。");
            this.发布版本 = 发布.releaseId;
            // The run directory is local only when it is the program root itself; otherwise it is
            // a release slot.
            bool 本地 = string.Equals(this.运行目录, this.程序根.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            string origin = 本地 ? System.IO.Path.Combine(this.运行目录, "module-package.json")
                : System.IO.Path.Combine(this.状态根, "module-origins", this.发布版本 + ".json");
            // Indexing this dictionary throws KeyNotFoundException when any expected key is
            // missing.
            var fields = 文件规则.Json.Deserialize<Dictionary<string, object>>(文件规则.读取(origin, 65536L));
            this.清单哈希 = Convert.ToString(fields["manifestHash"]);
            string 槽位 = System.IO.Path.Combine(this.程序根, "releases", this.发布版本);
            // The local case requires protocol version 1 and the installer delivery; in the slot
            // case both the recorded releaseRoot and programRoot\releases\<releaseId> must equal
            // the run directory.
            bool 来源有效 = 本地 ? Convert.ToInt32(fields["protocolVersion"]) == 1 && Convert.ToString(fields["delivery"]) == "installer-v1"
                : string.Equals(System.IO.Path.GetFullPath(Convert.ToString(fields["releaseRoot"])).TrimEnd('\\'), this.运行目录, StringComparison.OrdinalIgnoreCase) &&
                  string.Equals(System.IO.Path.GetFullPath(槽位).TrimEnd('\\'), this.运行目录, StringComparison.OrdinalIgnoreCase);
            // The hash is taken over the UTF-8 bytes of the decoded manifest text, and the
            // origin's releaseId must match the manifest's.
            if (!来源有效 || Convert.ToString(fields["releaseId"]) != this.发布版本 || !文件规则.哈希相同(System.Text.Encoding.UTF8.GetBytes(json), this.清单哈希))
                throw new System.IO.InvalidDataException("当前运行版的模块来源不匹配。");
            目录描述 目录 = 发布.moduleCatalog;
            Version 框架;
            // minFrameworkVersion must parse and be no higher than 1.0.0; for example "1.1" is
            // rejected.
            if (目录 == null || 目录.schemaVersion != 1 || !Version.TryParse(目录.minFrameworkVersion, out 框架) || 框架 > new Version(1, 0, 0))
                throw new System.IO.InvalidDataException("当前清单不支持模块框架。");
            if (目录.modules == null || 目录.modules.Length == 0 || 目录.modules.Length > 1024) throw new System.IO.InvalidDataException("模块目录数量无效。");
            this.模块表 = new Dictionary<string, 模块定义>(StringComparer.Ordinal);
            // Ids are kept unique without regard to case, while lookups in the table remain
            // case-sensitive.
            HashSet<string> 已知 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (模块定义 定义 in 目录.modules)
            {
                if (定义 == null || !文件规则.安全标识(定义.id) || !文件规则.安全标识(定义.version) || !已知.Add(定义.id) || 定义.files == null || 定义.dependencies == null || 定义.adapter == null || !文件规则.安全标识(定义.adapter.id)) throw new System.IO.InvalidDataException("模块身份或结构无效。");
                foreach (模块文件 文件 in 定义.files) if (!文件规则.相对路径(文件.path) || 文件.size < 0) throw new System.IO.InvalidDataException("模块文件路径或大小无效。");
                if (!string.IsNullOrEmpty(定义.adapter.entry) && !文件规则.相对路径(定义.adapter.entry)) throw new System.IO.InvalidDataException("模块入口路径无效。");
                // Valid pairs are required with beforeOwnerReady or onUse, and optional with
                // onUse; optional with beforeOwnerReady is rejected.
                foreach (模块依赖 依赖 in 定义.dependencies)
                    if (!文件规则.安全标识(依赖.moduleId) || !文件规则.安全标识(依赖.version) ||
                        ((依赖.requirement != "required" || (依赖.trigger != "beforeOwnerReady" && 依赖.trigger != "onUse")) &&
                         (依赖.requirement != "optional" || 依赖.trigger != "onUse"))) throw new System.IO.InvalidDataException("模块依赖声明无效。");
                this.模块表.Add(定义.id, 定义);
            }
        }

        internal 模块定义 定义(string id)
        {
            模块定义 定义;
            if (!this.模块表.TryGetValue(id, out 定义)) throw new System.InvalidOperationException("模块未登记：" + id);
            // A null platform list means the module is accepted on any platform.
            if (定义.platforms != null && !定义.platforms.Contains("windows-x64", StringComparer.Ordinal)) throw new System.PlatformNotSupportedException("模块不支持当前平台。");
            return 定义;
        }

        /// <summary>
        /// Depth-first walk over required beforeOwnerReady dependencies, in which active holds the
        /// current path and ready holds finished modules, so shared dependencies are visited only
        /// once.
        /// </summary>
        internal void 验证闭包(string id)
        {
            HashSet<string> active = new HashSet<string>(), ready = new HashSet<string>();
            Action<string, int> visit = null;
            visit = delegate (string current, int depth)
            {
                // A module seen again while it is still active closes a cycle; for example A to B
                // to A throws on the second visit to A.
                if (depth > 1024 || active.Contains(current)) throw new System.IO.InvalidDataException("模块依赖存在环或超过深度。");
                if (ready.Contains(current)) return;
                模块定义 定义 = this.定义(current); active.Add(current);
                foreach (模块依赖 依赖 in 定义.dependencies.Where(x => x.requirement == "required" && x.trigger == "beforeOwnerReady"))
                {
                    // The declared version must equal the registered one; for example, if A needs
                    // B at 2.0 while B is registered at 1.0, the walk throws.
                    if (this.定义(依赖.moduleId).version != 依赖.version) throw new System.IO.InvalidDataException("必要模块版本冲突。");
                    visit(依赖.moduleId, depth + 1);
                }
                active.Remove(current); ready.Add(current);
            };
            visit(id, 0);
        }

        /// <summary>
        /// 尝试发现并构造模块运行上下文，不满足条件时返回<c>null</c>。
        /// </summary>
        public static 模块运行上下文 尝试发现(string 运行目录)
        {
            try
            {
                var info = new System.IO.DirectoryInfo(运行目录);
                // A directory whose parent is named releases and has a grandparent is a client
                // slot, and the grandparent becomes the program root.
                bool 客户端槽位 = info.Parent != null && info.Parent.Name == "releases" && info.Parent.Parent != null;
                if (!客户端槽位 && !System.IO.File.Exists(System.IO.Path.Combine(info.FullName, "module-package.json"))) return null;
                string 状态 = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "renvonix");
                string 更新 = System.IO.Path.Combine(状态, "components", "update-core", "收钱快报更新核心.exe");
                // The update core under the state root is preferred; the copy next to the run
                // directory is the fallback.
                if (!System.IO.File.Exists(更新)) 更新 = System.IO.Path.Combine(info.FullName, "收钱快报更新核心.exe");
                if (!System.IO.File.Exists(更新)) return null;
                return new 模块运行上下文(客户端槽位 ? info.Parent.Parent.FullName : info.FullName, 状态, info.FullName, 更新);
            }
            catch { return null; }
        }
    }
}
