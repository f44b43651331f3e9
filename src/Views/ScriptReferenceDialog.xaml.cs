/*
 * A modal window that lists the compile-time references of the CodeEditorControl it is given and
 * adds or removes them on that editor directly. It keeps no reference list of its own. After each
 * add batch or removal it reloads the list from the editor, so the list shows what the editor
 * holds rather than what was requested. Each failure is shown to the user in a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CodeForge;
using Microsoft.Win32;

namespace Plugins.Script.Views
{
    /// <summary>
    /// 程序集引用管理：查看当前编译期已引用的程序集、添加/移除引用。
    /// 直接操作 CodeEditorControl 的引用集合（新编译会用到改动后的引用），需编辑器已绑定。
    /// </summary>
    public partial class ScriptReferenceDialog : Window
    {
        /// <summary>
        /// Every read and change of references goes through this editor.
        /// </summary>
        private readonly CodeEditorControl _editor;

        public ScriptReferenceDialog(CodeEditorControl editor, Window owner)
        {
            _editor = editor;
            InitializeComponent();
            if (owner != null) Owner = owner;
            Reload();
        }

        private void Reload()
        {
            var names = new List<string>();
            try
            {
                // An exception while reading leaves the names collected so far instead of failing
                // the dialog.
                foreach (var n in _editor.GetReferenceNames())
                {
                    // Empty names and exact duplicates are dropped. Contains is case-sensitive
                    // while the sort ignores case, so "A.dll" and "a.dll" both stay and end up
                    // side by side.
                    if (!string.IsNullOrEmpty(n) && !names.Contains(n)) names.Add(n);
                }
            }
            catch { }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            RefsList.ItemsSource = names;
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "添加引用（选择 .NET 程序集）— 会自动归档到运行目录 References\\",
                Filter = ".NET 程序集 (*.dll, *.exe)|*.dll;*.exe|所有文件 (*.*)|*.*",
                Multiselect = true
            };
            try
            {
                // The start folder is set only when it exists; any error leaves the dialog's
                // default folder.
                var refDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Runtime\\References");
                if (Directory.Exists(refDir)) dlg.InitialDirectory = refDir;
            }
            catch { }
            bool? ok = dlg.ShowDialog(this);
            if (ok != true) return;

            // Each file is handled on its own, so one failure does not stop the rest.
            foreach (var f in dlg.FileNames)
            {
                bool added = false;
                try { added = _editor.InstallAndReferenceDll(f); } // 先归档到 References\ 再加入编译引用，返回是否真的加上了
                catch (Exception ex) { MessageBox.Show(this, "添加异常：" + Path.GetFileName(f) + "\n" + ex.Message, "程序集引用管理", MessageBoxButton.OK, MessageBoxImage.Warning); }
                // An exception leaves added false, so that file triggers two boxes: the exception
                // message and then this failure notice.
                if (!added)
                {
                    // 未能进入 References\，必须提示而不是静默忽略
                    MessageBox.Show(this, "添加失败：" + Path.GetFileName(f) + "\n（该文件未进入 References\\，不会被引用；详见主界面输出）",
                        "程序集引用管理", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            // One reload after all files, not one per file.
            Reload();
        }

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            var name = RefsList.SelectedItem as string;
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show(this, "请先选中列表中要移除的引用", "程序集引用管理", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The list is reloaded even after a failed removal, so it matches the editor's actual
            // state.
            try { _editor.RemoveReferenceByName(name); }
            catch (Exception ex) { MessageBox.Show(this, "移除失败：" + name + "\n" + ex.Message, "程序集引用管理", MessageBoxButton.OK, MessageBoxImage.Warning); }
            Reload();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
