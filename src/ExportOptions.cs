/*
 * Holds the export settings, remembers them between sessions and lets the user edit them in a
 * modal Eto dialog. Load builds an instance from the user's PersistentSettings, falling back to
 * the property defaults for a null store or missing keys, and Save writes the same keys back.
 * ShowDialog builds an OptionsDialog around the instance, which copies the chosen values into it
 * only when OK is pressed. HtmlPackage must be set before ShowDialog, because it picks the title
 * and whether the password and package rows appear. MeshingParametersFor then turns Quality into
 * Rhino meshing parameters for the export.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace ByRhinoView.Export;

/// <summary>Options chosen in the export settings dialog.</summary>
internal sealed class ExportOptions
{
    /// <summary>Quality of the meshes created for objects without a stored render mesh.</summary>
    public MeshQuality Quality { get; set; } = MeshQuality.Default;
    /// <summary>Include wires and annotation curves as line geometry.</summary>
    public bool IncludeCurves { get; set; } = true;
    /// <summary>Include textures referenced by the materials.</summary>
    public bool IncludeTextures { get; set; } = true;
    /// <summary>Maximum texture size, in pixels.</summary>
    public int MaxTextureSize { get; set; } = 2048;
    /// <summary>Include the HDR environment (background and lighting).</summary>
    public bool IncludeEnvironment { get; set; } = true;
    /// <summary>Size of the exported environment.</summary>
    public EnvironmentSize EnvironmentSize { get; set; } = EnvironmentSize.Medium;

    /// <summary>Save edges from the Brep topology.</summary>
    public bool IncludeBrepEdges { get; set; }

    /// <summary>
    /// Merge objects to fewer meshes: much faster viewing, at the cost of
    /// less per-object selection.
    /// </summary>
    public bool MergeByMaterial { get; set; }

    /// <summary>
    /// Compress vertex data, which halves the file size and GPU memory.
    /// </summary>
    public bool Quantize { get; set; } = true;

    /// <summary>Export only the selected objects.</summary>
    public bool SelectedOnly { get; set; }

    /// <summary>
    /// Write an HTML package that embeds the viewer instead of a plain session.
    /// </summary>
    public bool HtmlPackage { get; set; }

    /// <summary>Password of the HTML package. Empty for no password.</summary>
    public string Password { get; set; } = "";

    /// <summary>Whether the HTML package hides the viewer's File menu.</summary>
    public bool HideFileMenu { get; set; }

    /// <summary>Whether to check for a newer viewer.</summary>
    public bool CheckShellUpdates { get; set; } = true;

    /// <summary>
    /// Load and Save share these keys, so renaming one makes the stored value unreadable and the
    /// property falls back to its default.
    /// </summary>
    const string KEY_QUALITY = "MeshQuality";
    const string KEY_CURVES = "IncludeCurves";
    const string KEY_TEXTURES = "IncludeTextures";
    const string KEY_BREPEDGES = "IncludeBrepEdges";
    const string KEY_MERGE = "MergeByMaterial";
    const string KEY_TEXSIZE = "MaxTextureSize";
    const string KEY_ENVIRONMENT = "IncludeEnvironment";
    const string KEY_ENVSIZE = "EnvironmentSize";
    const string KEY_QUANTIZE = "Quantize";
    const string KEY_CHECKUPDATES = "CheckShellUpdates";
    internal const string KEY_LAST_SHELL_CHECK = "LastShellCheckUtc";
    const string KEY_HIDEFILE = "HideFileMenu";

    /// <summary>Load the options remembered for this user.</summary>
    public static ExportOptions Load(PersistentSettings settings)
    {
        // Password, HtmlPackage and SelectedOnly are neither read nor written here, so they keep
        // their property defaults and the caller sets them.
        var opts = new ExportOptions();
        // With no settings store the caller gets an instance holding only the property defaults.
        if (settings == null) return opts;
        // The stored integer is cast without a range check; the dialog later uses the same number
        // as a dropdown index.
        opts.Quality = (MeshQuality)settings.GetInteger(KEY_QUALITY, (int)MeshQuality.Default);
        opts.IncludeCurves = settings.GetBool(KEY_CURVES, true);
        opts.IncludeTextures = settings.GetBool(KEY_TEXTURES, true);
        opts.IncludeBrepEdges = settings.GetBool(KEY_BREPEDGES, false);
        opts.MergeByMaterial = settings.GetBool(KEY_MERGE, false);
        // Any stored number is accepted here; the dialog snaps a value that is not one of its
        // listed sizes to the first entry.
        opts.MaxTextureSize = settings.GetInteger(KEY_TEXSIZE, 2048);
        opts.IncludeEnvironment = settings.GetBool(KEY_ENVIRONMENT, true);
        // The stored integer is cast straight to EnvironmentSize; a value that matches no member
        // falls back to the first dropdown entry when the dialog opens.
        opts.EnvironmentSize = (EnvironmentSize)settings.GetInteger(KEY_ENVSIZE, (int)EnvironmentSize.Medium);
        opts.Quantize = settings.GetBool(KEY_QUANTIZE, true);
        opts.CheckShellUpdates = settings.GetBool(KEY_CHECKUPDATES, true);
        opts.HideFileMenu = settings.GetBool(KEY_HIDEFILE, false);
        return opts;
    }

    /// <summary>Remember these options for the next time.</summary>
    public void Save(PersistentSettings settings)
    {
        // Nothing is written when there is no store, so a failed lookup by the caller only means
        // the choices are not remembered.
        if (settings == null) return;
        settings.SetInteger(KEY_QUALITY, (int)Quality);
        settings.SetBool(KEY_CURVES, IncludeCurves);
        settings.SetBool(KEY_TEXTURES, IncludeTextures);
        settings.SetBool(KEY_BREPEDGES, IncludeBrepEdges);
        settings.SetBool(KEY_MERGE, MergeByMaterial);
        settings.SetInteger(KEY_TEXSIZE, MaxTextureSize);
        settings.SetBool(KEY_ENVIRONMENT, IncludeEnvironment);
        settings.SetInteger(KEY_ENVSIZE, (int)EnvironmentSize);
        settings.SetBool(KEY_QUANTIZE, Quantize);
        settings.SetBool(KEY_CHECKUPDATES, CheckShellUpdates);
        settings.SetBool(KEY_HIDEFILE, HideFileMenu);
    }

    /// <summary>Meshing parameters implementing <see cref="Quality"/>.</summary>
    public MeshingParameters MeshingParametersFor(RhinoDoc doc)
    {
        // Only Fast and Quality map to fixed Rhino presets; Default and any value outside the enum
        // fall through to the document's setting.
        switch (Quality)
        {
            case MeshQuality.Fast: return MeshingParameters.FastRenderMesh;
            case MeshQuality.Quality: return MeshingParameters.QualityRenderMesh;
            default:
                // A null document or a throwing lookup both end in MeshingParameters.Default, so
                // this method always returns parameters.
                try
                {
                    var mps = doc?.GetCurrentMeshingParameters();
                    if (mps != null) return mps;
                }
                catch { }
                return MeshingParameters.Default;
        }
    }

    /// <summary>
    /// Ask for the options.
    /// </summary>
    public bool ShowDialog()
    {
        var dlg = new OptionsDialog(this);
        // The result is true only when the OK handler closes the dialog with true; Cancel closes
        // it with false and leaves the options unchanged.
        return dlg.ShowModal(RhinoEtoApp.MainWindow);
    }

    /// <summary>Settings dialog.</summary>
    sealed class OptionsDialog : Dialog<bool>
    {
        /// <summary>Initialize the dialog from the current options.</summary>
        public OptionsDialog(ExportOptions opts)
        {
            // The title is the only part of the dialog besides the HTML rows that depends on
            // HtmlPackage.
            Title = opts.HtmlPackage ? LOC.STR("byRhinoView HTML Package Export") : LOC.STR("byRhinoView Session Export");
            Padding = new Padding(12);
            Resizable = false;
            MinimumSize = new Size(480, 0);

            var quality = new DropDown();
            quality.Items.Add(new ListItem { Text = LOC.STR("Fast — coarser meshes, smallest file") });
            quality.Items.Add(new ListItem { Text = LOC.STR("Document — same as Rhino's render mesh setting") });
            quality.Items.Add(new ListItem { Text = LOC.STR("Quality — finest meshes, largest file") });
            // The enum value is used directly as the index, so these three entries must stay in
            // the numeric order of MeshQuality.
            quality.SelectedIndex = (int)opts.Quality;
            var curves = new CheckBox { Text = LOC.STR("Include curves as lines"), Checked = opts.IncludeCurves };
            var textures = new CheckBox { Text = LOC.STR("Include textures"), Checked = opts.IncludeTextures };

            var brepEdges = new CheckBox
            {
                Text = LOC.STR("Save edges from Brep topology (faster and more accurate in the viewer)"),
                Checked = opts.IncludeBrepEdges
            };
            var quantize = new CheckBox
            {
                Text = LOC.STR("Compress vertex data (halves size and GPU memory)"),
                Checked = opts.Quantize
            };
            var merge = new CheckBox
            {
                Text = LOC.STR("Merge objects to fewer meshes (much faster viewing, less per-object selection)"),
                Checked = opts.MergeByMaterial
            };

            var texSize = new DropDown();
            var texSizes = new[] { 512, 1024, 2048, 4096 };
            foreach (var size in texSizes)
                texSize.Items.Add(new ListItem { Text = $"{size} px" });
            // Array.IndexOf returns -1 for a size that is not listed, which Math.Max turns into
            // the first entry: a stored 3000 selects 512 px, and pressing OK then saves 512.
            texSize.SelectedIndex = Math.Max(0, Array.IndexOf(texSizes, opts.MaxTextureSize));
            texSize.Enabled = opts.IncludeTextures;
            // The size list is only usable while textures are included; its selection is still
            // written back on OK either way.
            textures.CheckedChanged += (s, e) => texSize.Enabled = textures.Checked == true;

            var environment = new CheckBox
            {
                Text = LOC.STR("Include the 360° environment (HDR background and lighting)"),
                Checked = opts.IncludeEnvironment
            };
            var envSize = new DropDown();
            var envSizes = new[] { EnvironmentSize.Small, EnvironmentSize.Medium, EnvironmentSize.Large, EnvironmentSize.Original };
            // Each fixed size shows its integer value as the width and half of it as the height,
            // so a member whose value is 2048 would read 2048 x 1024 px.
            foreach (var size in envSizes)
                envSize.Items.Add(new ListItem {
                    Text = size == EnvironmentSize.Original
                        ? LOC.STR("Original size")
                        : $"{(int)size} x {(int)size / 2} px" });
            // As with the texture size, an unlisted EnvironmentSize selects the first entry,
            // Small.
            envSize.SelectedIndex = Math.Max(0, Array.IndexOf(envSizes, opts.EnvironmentSize));
            envSize.Enabled = opts.IncludeEnvironment;
            environment.CheckedChanged += (s, e) => envSize.Enabled = environment.Checked == true;

            // Each BeginVertical and EndVertical pair forms a separate block, so the dropdowns,
            // the checkboxes and the notes can use different spacing.
            var layout = new DynamicLayout { Spacing = new Size(6, 8) };
            layout.BeginVertical(spacing: new Size(6, 8));
            layout.AddRow(new Label { Text = LOC.STR("Mesh quality:"), VerticalAlignment = VerticalAlignment.Center }, quality);
            layout.AddRow(new Label { Text = LOC.STR("Max texture size:"), VerticalAlignment = VerticalAlignment.Center }, texSize);
            layout.AddRow(new Label { Text = LOC.STR("Environment size:"), VerticalAlignment = VerticalAlignment.Center }, envSize);
            layout.EndVertical();
            layout.BeginVertical(spacing: new Size(6, 4));
            layout.AddRow(curves);
            layout.AddRow(textures);
            layout.AddRow(environment);
            layout.AddRow(brepEdges);
            layout.AddRow(merge);
            layout.AddRow(quantize);
            layout.EndVertical();
            layout.BeginVertical();
            layout.AddRow(Note(
                LOC.STR("Objects without a stored render mesh are meshed on export,"),
                LOC.STR("so they appear shaded in the viewer.")));
            layout.AddRow(Note(
                LOC.STR("The environment is written as .hdr whatever its source format."),
                LOC.STR("Original size keeps every pixel, which can add tens of MB.")));
            layout.EndVertical();

            // These controls exist only for an HTML package; the OK handler reads them under the
            // same HtmlPackage test, so they are never used while null.
            PasswordBox password = null;
            CheckBox hideFile = null;
            CheckBox checkUpdates = null;
            if (opts.HtmlPackage)
            {
                // The box starts empty every time, since the password is neither loaded nor
                // pre-filled from the options.
                password = new PasswordBox { Width = 440 };
                hideFile = new CheckBox
                {
                    Text = LOC.STR("Hide the File menu in the package"),
                    Checked = opts.HideFileMenu
                };
                checkUpdates = new CheckBox
                {
                    Text = LOC.STR("Check for a newer byRhinoView viewer"),
                    Checked = opts.CheckShellUpdates
                };
                layout.BeginVertical(spacing: new Size(6, 4));
                layout.AddRow(new Label { Text = LOC.STR("Password:") });
                layout.AddRow(password);
                layout.AddRow(Note(LOC.STR("Leave empty for no password. The password is not stored anywhere —"),
                                   LOC.STR("if it is lost, the package cannot be opened.")));
                layout.EndVertical();
                layout.BeginVertical(spacing: new Size(6, 4));
                layout.AddRow(hideFile);
                layout.AddRow(checkUpdates);
                layout.EndVertical();
                layout.BeginVertical();
                layout.AddRow(Note(LOC.STR("HTML packages embed the viewer. Updates are downloaded after"),
                                   LOC.STR("asking, so the packages you create stay current.")));
                layout.EndVertical();
            }

            var ok = new Button { Text = LOC.STR("OK") };
            // Every value is copied into the options only here, so cancelling or closing the
            // window changes none of them.
            ok.Click += (s, e) =>
            {
                // A missing selection maps to Default, the second dropdown entry, which is the
                // document meshing setting.
                opts.Quality = (MeshQuality)(quality.SelectedIndex < 0 ? (int)MeshQuality.Default : quality.SelectedIndex);
                // CheckBox.Checked is nullable; the options that default to true use ?? true and
                // those that default to false use == true, so an undetermined box keeps each
                // option's default.
                opts.IncludeCurves = curves.Checked ?? true;
                opts.IncludeTextures = textures.Checked ?? true;
                opts.IncludeBrepEdges = brepEdges.Checked == true;
                opts.MergeByMaterial = merge.Checked == true;
                opts.Quantize = quantize.Checked ?? true;
                // A missing selection (-1) is clamped to index 0, which keeps the array lookup
                // inside its bounds and picks the smallest size.
                opts.MaxTextureSize = texSizes[Math.Max(0, texSize.SelectedIndex)];
                opts.IncludeEnvironment = environment.Checked ?? true;
                opts.EnvironmentSize = envSizes[Math.Max(0, envSize.SelectedIndex)];
                if (opts.HtmlPackage)
                {
                    // A null password text becomes an empty string, which elsewhere means no
                    // password.
                    opts.Password = password.Text ?? "";
                    opts.HideFileMenu = hideFile.Checked == true;
                    opts.CheckShellUpdates = checkUpdates.Checked ?? true;
                }
                Close(true);
            };
            var cancel = new Button { Text = LOC.STR("Cancel") };
            cancel.Click += (s, e) => Close(false);
            // DefaultButton and AbortButton let Enter run the OK handler and Escape run Cancel.
            DefaultButton = ok;
            AbortButton = cancel;
            layout.BeginVertical();
            // The leading null acts as an expanding spacer, so the two buttons sit at the right of
            // their row.
            layout.AddSeparateRow(null, ok, cancel);
            layout.EndVertical();
            Content = layout;
        }

        static Label Note(params string[] lines)
        {
            // The lines are joined with newlines into one label, and the disabled-text colour sets
            // the notes apart from the controls.
            return new Label { Text = string.Join("\n", lines), TextColor = SystemColors.DisabledText };
        }
    }
}
