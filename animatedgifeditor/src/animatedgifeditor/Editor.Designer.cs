namespace animatedgifeditor
{
    partial class Editor
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.tsbtnNew = new System.Windows.Forms.ToolStripButton();
            this.tssbOpen = new System.Windows.Forms.ToolStripSplitButton();
            this.tsbtnSave = new System.Windows.Forms.ToolStripButton();
            this.tsbtnSaveAs = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsbtnAddImage = new System.Windows.Forms.ToolStripButton();
            this.tsbtnDeleteImage = new System.Windows.Forms.ToolStripButton();
            this.tsbtnMoveUp = new System.Windows.Forms.ToolStripButton();
            this.tsbtnMoveDown = new System.Windows.Forms.ToolStripButton();
            this.tsbtnEditImage = new System.Windows.Forms.ToolStripButton();
            this.tsbtnWriteSubtitle = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.tslDelay = new System.Windows.Forms.ToolStripLabel();
            this.tsnudDelay = new animatedgifeditor.ToolStripNumericUpDown();
            this.tslDisposalMethod = new System.Windows.Forms.ToolStripLabel();
            this.tscboDisposalMethod = new System.Windows.Forms.ToolStripComboBox();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.tsbtnShowAnimation = new System.Windows.Forms.ToolStripButton();
            this.tsddbDisplayImage = new System.Windows.Forms.ToolStripDropDownButton();
            this.tsmiDisplayImage = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiDifference = new System.Windows.Forms.ToolStripMenuItem();
            this.tsddbExport = new System.Windows.Forms.ToolStripDropDownButton();
            this.tsmiImage = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiImageWithStart = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiImageWithStop = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiSelectedToFolder = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiSelectedToNewGif = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiConvertToAvi = new System.Windows.Forms.ToolStripMenuItem();
            this.tsddbHtml = new System.Windows.Forms.ToolStripDropDownButton();
            this.tsmiHtmlPage = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiHtml5Page = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.tsmiOpenTemplatesFolder = new System.Windows.Forms.ToolStripMenuItem();
            this.tsddbSubtitles = new System.Windows.Forms.ToolStripDropDownButton();
            this.tsmiImportSubtitles = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiExportSubtitles = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.tsmiStyleSubtitles = new System.Windows.Forms.ToolStripMenuItem();
            this.tsddbOptions = new System.Windows.Forms.ToolStripDropDownButton();
            this.tslGifRepetitions = new System.Windows.Forms.ToolStripLabel();
            this.tscboGifRepetitions = new System.Windows.Forms.ToolStripComboBox();
            this.tsmiGlobalColorTable = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.tsmiBuyLicense = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.lstImages = new System.Windows.Forms.ListView();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.tsslInfo = new System.Windows.Forms.ToolStripStatusLabel();
            this.tspbProgress = new System.Windows.Forms.ToolStripProgressBar();
            this.progressTimer = new System.Windows.Forms.Timer(this.components);
            this.toolStrip1.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsbtnNew,
            this.tssbOpen,
            this.tsbtnSave,
            this.tsbtnSaveAs,
            this.toolStripSeparator1,
            this.tsbtnAddImage,
            this.tsbtnDeleteImage,
            this.tsbtnMoveUp,
            this.tsbtnMoveDown,
            this.tsbtnEditImage,
            this.tsbtnWriteSubtitle,
            this.toolStripSeparator2,
            this.tslDelay,
            this.tsnudDelay,
            this.tslDisposalMethod,
            this.tscboDisposalMethod,
            this.toolStripSeparator3,
            this.tsbtnShowAnimation,
            this.tsddbDisplayImage,
            this.tsddbExport,
            this.tsddbHtml,
            this.tsddbSubtitles,
            this.tsddbOptions});
            this.toolStrip1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.toolStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(984, 25);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // tsbtnNew
            // 
            this.tsbtnNew.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbtnNew.Name = "tsbtnNew";
            this.tsbtnNew.Text = "Новый";
            this.tsbtnNew.ToolTipText = "Создать новый GIF";
            this.tsbtnNew.Click += new System.EventHandler(this.tsbtnNew_Click);
            // 
            // tssbOpen
            // 
            this.tssbOpen.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tssbOpen.Name = "tssbOpen";
            this.tssbOpen.Text = "Открыть";
            this.tssbOpen.ToolTipText = "Открыть GIF (стрелка - последние файлы)";
            this.tssbOpen.ButtonClick += new System.EventHandler(this.tssbOpen_ButtonClick);
            this.tssbOpen.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.tssbOpen_DropDownItemClicked);
            // 
            // tsbtnSave
            // 
            this.tsbtnSave.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbtnSave.Name = "tsbtnSave";
            this.tsbtnSave.Text = "Сохранить";
            this.tsbtnSave.ToolTipText = "Сохранить GIF";
            this.tsbtnSave.Click += new System.EventHandler(this.tsbtnSave_Click);
            // 
            // tsbtnSaveAs
            // 
            this.tsbtnSaveAs.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbtnSaveAs.Name = "tsbtnSaveAs";
            this.tsbtnSaveAs.Text = "Сохранить как";
            this.tsbtnSaveAs.ToolTipText = "Сохранить GIF под другим именем";
            this.tsbtnSaveAs.Click += new System.EventHandler(this.tsbtnSaveAs_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // tsbtnAddImage
            // 
            this.tsbtnAddImage.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbtnAddImage.Name = "tsbtnAddImage";
            this.tsbtnAddImage.Text = "Добавить";
            this.tsbtnAddImage.ToolTipText = "Добавить изображения как кадры (Insert)";
            this.tsbtnAddImage.Click += new System.EventHandler(this.AddImage);
            // 
            // tsbtnDeleteImage
            // 
            this.tsbtnDeleteImage.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbtnDeleteImage.Name = "tsbtnDeleteImage";
            this.tsbtnDeleteImage.Text = "Удалить";
            this.tsbtnDeleteImage.ToolTipText = "Удалить выделенные кадры (Delete)";
            this.tsbtnDeleteImage.Click += new System.EventHandler(this.DeleteImage);
            // 
            // tsbtnMoveUp
            // 
            this.tsbtnMoveUp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbtnMoveUp.Name = "tsbtnMoveUp";
            this.tsbtnMoveUp.Text = "Вверх";
            this.tsbtnMoveUp.ToolTipText = "Переместить выделенные кадры вверх";
            this.tsbtnMoveUp.Click += new System.EventHandler(this.MoveUp);
            // 
            // tsbtnMoveDown
            // 
            this.tsbtnMoveDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbtnMoveDown.Name = "tsbtnMoveDown";
            this.tsbtnMoveDown.Text = "Вниз";
            this.tsbtnMoveDown.ToolTipText = "Переместить выделенные кадры вниз";
            this.tsbtnMoveDown.Click += new System.EventHandler(this.MoveDown);
            // 
            // tsbtnEditImage
            // 
            this.tsbtnEditImage.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbtnEditImage.Name = "tsbtnEditImage";
            this.tsbtnEditImage.Text = "Изменить";
            this.tsbtnEditImage.ToolTipText = "Открыть кадр в графическом редакторе";
            this.tsbtnEditImage.Click += new System.EventHandler(this.tsbtnEditImage_Click);
            // 
            // tsbtnWriteSubtitle
            // 
            this.tsbtnWriteSubtitle.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbtnWriteSubtitle.Image = global::animatedgifeditor.Properties.Resources.writesubtitle16;
            this.tsbtnWriteSubtitle.Name = "tsbtnWriteSubtitle";
            this.tsbtnWriteSubtitle.Text = "Субтитр";
            this.tsbtnWriteSubtitle.ToolTipText = "Написать субтитр выделенных кадров";
            this.tsbtnWriteSubtitle.Click += new System.EventHandler(this.tsbtnWriteSubtitle_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            // 
            // tslDelay
            // 
            this.tslDelay.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tslDelay.Image = global::animatedgifeditor.Properties.Resources.delay16;
            this.tslDelay.Name = "tslDelay";
            this.tslDelay.Text = "Задержка";
            this.tslDelay.ToolTipText = "Задержка кадра, с";
            // 
            // tsnudDelay
            // 
            this.tsnudDelay.AutoSize = false;
            this.tsnudDelay.Name = "tsnudDelay";
            this.tsnudDelay.NumericUpDown.DecimalPlaces = 1;
            this.tsnudDelay.NumericUpDown.Increment = new decimal(new int[] {
            1,
            0,
            0,
            65536});
            this.tsnudDelay.NumericUpDown.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            131072});
            this.tsnudDelay.Size = new System.Drawing.Size(60, 22);
            this.tsnudDelay.ToolTipText = "Задержка кадра, с";
            this.tsnudDelay.ValueChanged += new System.EventHandler(this.tsnudDelay_ValueChanged);
            // 
            // tslDisposalMethod
            // 
            this.tslDisposalMethod.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tslDisposalMethod.Image = global::animatedgifeditor.Properties.Resources.disposal16;
            this.tslDisposalMethod.Name = "tslDisposalMethod";
            this.tslDisposalMethod.Text = "Диспозиция";
            this.tslDisposalMethod.ToolTipText = "Способ обработки кадра";
            // 
            // tscboDisposalMethod
            // 
            this.tscboDisposalMethod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.tscboDisposalMethod.Name = "tscboDisposalMethod";
            this.tscboDisposalMethod.Size = new System.Drawing.Size(160, 25);
            this.tscboDisposalMethod.ToolTipText = "Способ обработки кадра";
            this.tscboDisposalMethod.SelectedIndexChanged += new System.EventHandler(this.tscboDisposalMethod_SelectedIndexChanged);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
            // 
            // tsbtnShowAnimation
            // 
            this.tsbtnShowAnimation.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbtnShowAnimation.Name = "tsbtnShowAnimation";
            this.tsbtnShowAnimation.Text = "Анимация";
            this.tsbtnShowAnimation.ToolTipText = "Показать анимацию";
            this.tsbtnShowAnimation.Click += new System.EventHandler(this.tsbtnShowAnimation_Click);
            // 
            // tsddbDisplayImage
            // 
            this.tsddbDisplayImage.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsddbDisplayImage.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiDisplayImage,
            this.tsmiDifference});
            this.tsddbDisplayImage.Image = global::animatedgifeditor.Properties.Resources.film32;
            this.tsddbDisplayImage.Name = "tsddbDisplayImage";
            this.tsddbDisplayImage.Text = "Отображение кадра";
            // 
            // tsmiDisplayImage
            // 
            this.tsmiDisplayImage.Name = "tsmiDisplayImage";
            this.tsmiDisplayImage.Size = new System.Drawing.Size(260, 22);
            this.tsmiDisplayImage.Text = "Кадр целиком";
            this.tsmiDisplayImage.Checked = true;
            this.tsmiDisplayImage.CheckState = System.Windows.Forms.CheckState.Checked;
            this.tsmiDisplayImage.Click += new System.EventHandler(this.tsmiDisplayImage_Click);
            // 
            // tsmiDifference
            // 
            this.tsmiDifference.Name = "tsmiDifference";
            this.tsmiDifference.Size = new System.Drawing.Size(260, 22);
            this.tsmiDifference.Text = "Разность с предыдущим кадром";
            this.tsmiDifference.Click += new System.EventHandler(this.tsmiDifference_Click);
            // 
            // tsddbExport
            // 
            this.tsddbExport.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsddbExport.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiImage,
            this.tsmiImageWithStart,
            this.tsmiImageWithStop,
            this.tsmiSelectedToFolder,
            this.tsmiSelectedToNewGif,
            this.tsmiConvertToAvi});
            this.tsddbExport.Name = "tsddbExport";
            this.tsddbExport.Text = "Экспорт";
            // 
            // tsmiImage
            // 
            this.tsmiImage.Name = "tsmiImage";
            this.tsmiImage.Size = new System.Drawing.Size(260, 22);
            this.tsmiImage.Text = "Кадр как изображение";
            this.tsmiImage.Click += new System.EventHandler(this.tsmiImage_Click);
            // 
            // tsmiImageWithStart
            // 
            this.tsmiImageWithStart.Image = global::animatedgifeditor.Properties.Resources.start32;
            this.tsmiImageWithStart.Name = "tsmiImageWithStart";
            this.tsmiImageWithStart.Size = new System.Drawing.Size(260, 22);
            this.tsmiImageWithStart.Text = "Кадр со знаком «старт»";
            this.tsmiImageWithStart.Click += new System.EventHandler(this.tsmiImageWithStart_Click);
            // 
            // tsmiImageWithStop
            // 
            this.tsmiImageWithStop.Image = global::animatedgifeditor.Properties.Resources.stop32;
            this.tsmiImageWithStop.Name = "tsmiImageWithStop";
            this.tsmiImageWithStop.Size = new System.Drawing.Size(260, 22);
            this.tsmiImageWithStop.Text = "Кадр со знаком «стоп»";
            this.tsmiImageWithStop.Click += new System.EventHandler(this.tsmiImageWithStop_Click);
            // 
            // tsmiSelectedToFolder
            // 
            this.tsmiSelectedToFolder.Name = "tsmiSelectedToFolder";
            this.tsmiSelectedToFolder.Size = new System.Drawing.Size(260, 22);
            this.tsmiSelectedToFolder.Text = "Выделенные кадры в папку";
            this.tsmiSelectedToFolder.Click += new System.EventHandler(this.tsmiSelectedToFolder_Click);
            // 
            // tsmiSelectedToNewGif
            // 
            this.tsmiSelectedToNewGif.Name = "tsmiSelectedToNewGif";
            this.tsmiSelectedToNewGif.Size = new System.Drawing.Size(260, 22);
            this.tsmiSelectedToNewGif.Text = "Выделенные кадры в новый GIF";
            this.tsmiSelectedToNewGif.Click += new System.EventHandler(this.tsmiSelectedToNewGif_Click);
            // 
            // tsmiConvertToAvi
            // 
            this.tsmiConvertToAvi.Name = "tsmiConvertToAvi";
            this.tsmiConvertToAvi.Size = new System.Drawing.Size(260, 22);
            this.tsmiConvertToAvi.Text = "Преобразовать в AVI";
            this.tsmiConvertToAvi.Click += new System.EventHandler(this.tsmiConvertToAvi_Click);
            // 
            // tsddbHtml
            // 
            this.tsddbHtml.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsddbHtml.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiHtmlPage,
            this.tsmiHtml5Page,
            this.toolStripSeparator4,
            this.tsmiOpenTemplatesFolder});
            this.tsddbHtml.Name = "tsddbHtml";
            this.tsddbHtml.Text = "HTML";
            this.tsddbHtml.ToolTipText = "Экспорт в HTML-страницу";
            this.tsddbHtml.DropDownClosed += new System.EventHandler(this.tsddbHtml_DropDownClosed);
            this.tsddbHtml.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.tsddbHtml_DropDownItemClicked);
            this.tsddbHtml.DropDownOpening += new System.EventHandler(this.tsddbHtml_DropDownOpening);
            // 
            // tsmiHtmlPage
            // 
            this.tsmiHtmlPage.Image = global::animatedgifeditor.Properties.Resources.start32;
            this.tsmiHtmlPage.Name = "tsmiHtmlPage";
            this.tsmiHtmlPage.Size = new System.Drawing.Size(260, 22);
            this.tsmiHtmlPage.Text = "Страница «старт/стоп»";
            this.tsmiHtmlPage.Click += new System.EventHandler(this.tsmiHtmlPage_Click);
            // 
            // tsmiHtml5Page
            // 
            this.tsmiHtml5Page.Image = global::animatedgifeditor.Properties.Resources.stop32;
            this.tsmiHtml5Page.Name = "tsmiHtml5Page";
            this.tsmiHtml5Page.Size = new System.Drawing.Size(260, 22);
            this.tsmiHtml5Page.Text = "Страница HTML5 со звуком";
            this.tsmiHtml5Page.Click += new System.EventHandler(this.tsmiHtml5Page_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(257, 6);
            // 
            // tsmiOpenTemplatesFolder
            // 
            this.tsmiOpenTemplatesFolder.Name = "tsmiOpenTemplatesFolder";
            this.tsmiOpenTemplatesFolder.Size = new System.Drawing.Size(260, 22);
            this.tsmiOpenTemplatesFolder.Text = "Открыть папку шаблонов";
            this.tsmiOpenTemplatesFolder.Click += new System.EventHandler(this.tsmiOpenTemplatesFolder_Click);
            // 
            // tsddbSubtitles
            // 
            this.tsddbSubtitles.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsddbSubtitles.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiImportSubtitles,
            this.tsmiExportSubtitles,
            this.toolStripSeparator5,
            this.tsmiStyleSubtitles});
            this.tsddbSubtitles.Name = "tsddbSubtitles";
            this.tsddbSubtitles.Text = "Субтитры";
            // 
            // tsmiImportSubtitles
            // 
            this.tsmiImportSubtitles.Name = "tsmiImportSubtitles";
            this.tsmiImportSubtitles.Size = new System.Drawing.Size(260, 22);
            this.tsmiImportSubtitles.Text = "Импорт субтитров из .txt";
            this.tsmiImportSubtitles.Click += new System.EventHandler(this.tsmiImportSubtitles_Click);
            // 
            // tsmiExportSubtitles
            // 
            this.tsmiExportSubtitles.Name = "tsmiExportSubtitles";
            this.tsmiExportSubtitles.Size = new System.Drawing.Size(260, 22);
            this.tsmiExportSubtitles.Text = "Экспорт субтитров в .txt";
            this.tsmiExportSubtitles.Click += new System.EventHandler(this.tsmiExportSubtitles_Click);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(257, 6);
            // 
            // tsmiStyleSubtitles
            // 
            this.tsmiStyleSubtitles.Name = "tsmiStyleSubtitles";
            this.tsmiStyleSubtitles.Size = new System.Drawing.Size(260, 22);
            this.tsmiStyleSubtitles.Text = "Стиль субтитров";
            this.tsmiStyleSubtitles.Click += new System.EventHandler(this.tsmiStyleSubtitles_Click);
            // 
            // tsddbOptions
            // 
            this.tsddbOptions.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsddbOptions.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tslGifRepetitions,
            this.tscboGifRepetitions,
            this.tsmiGlobalColorTable,
            this.toolStripSeparator6,
            this.tsmiBuyLicense,
            this.tsmiAbout});
            this.tsddbOptions.Name = "tsddbOptions";
            this.tsddbOptions.Text = "Параметры";
            this.tsddbOptions.DropDownClosed += new System.EventHandler(this.tsddbOptions_DropDownClosed);
            this.tsddbOptions.DropDownOpened += new System.EventHandler(this.tsddbOptions_DropDownOpened);
            this.tsddbOptions.DropDownOpening += new System.EventHandler(this.tsddbOptions_DropDownOpening);
            // 
            // tslGifRepetitions
            // 
            this.tslGifRepetitions.Image = global::animatedgifeditor.Properties.Resources.gifrepetitions;
            this.tslGifRepetitions.Name = "tslGifRepetitions";
            this.tslGifRepetitions.Size = new System.Drawing.Size(200, 16);
            this.tslGifRepetitions.Text = "Число повторов анимации";
            // 
            // tscboGifRepetitions
            // 
            this.tscboGifRepetitions.Name = "tscboGifRepetitions";
            this.tscboGifRepetitions.Size = new System.Drawing.Size(121, 23);
            this.tscboGifRepetitions.ToolTipText = "Выберите значение или введите целое число";
            // 
            // tsmiGlobalColorTable
            // 
            this.tsmiGlobalColorTable.Name = "tsmiGlobalColorTable";
            this.tsmiGlobalColorTable.Size = new System.Drawing.Size(260, 22);
            this.tsmiGlobalColorTable.Text = "Глобальная таблица цветов";
            this.tsmiGlobalColorTable.CheckOnClick = true;
            this.tsmiGlobalColorTable.Click += new System.EventHandler(this.tsmiGlobalColorTable_Click);
            // 
            // toolStripSeparator6
            // 
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            this.toolStripSeparator6.Size = new System.Drawing.Size(257, 6);
            // 
            // tsmiBuyLicense
            // 
            this.tsmiBuyLicense.Name = "tsmiBuyLicense";
            this.tsmiBuyLicense.Size = new System.Drawing.Size(260, 22);
            this.tsmiBuyLicense.Text = "Купить лицензию";
            this.tsmiBuyLicense.Click += new System.EventHandler(this.tsmiBuyLicense_Click);
            // 
            // tsmiAbout
            // 
            this.tsmiAbout.Name = "tsmiAbout";
            this.tsmiAbout.Size = new System.Drawing.Size(260, 22);
            this.tsmiAbout.Text = "О программе";
            this.tsmiAbout.Click += new System.EventHandler(this.tsmiAbout_Click);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer1.Location = new System.Drawing.Point(0, 25);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.lstImages);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.AutoScroll = true;
            this.splitContainer1.Panel2.Controls.Add(this.pictureBox1);
            this.splitContainer1.Size = new System.Drawing.Size(984, 514);
            this.splitContainer1.SplitterDistance = 330;
            this.splitContainer1.TabIndex = 1;
            // 
            // lstImages
            // 
            this.lstImages.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstImages.FullRowSelect = true;
            this.lstImages.HideSelection = false;
            this.lstImages.Location = new System.Drawing.Point(0, 0);
            this.lstImages.Name = "lstImages";
            this.lstImages.Size = new System.Drawing.Size(330, 514);
            this.lstImages.TabIndex = 0;
            this.lstImages.UseCompatibleStateImageBehavior = false;
            this.lstImages.View = System.Windows.Forms.View.Details;
            this.lstImages.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.lstImages_ItemSelectionChanged);
            this.lstImages.SelectedIndexChanged += new System.EventHandler(this.lstImages_SelectedIndexChanged);
            this.lstImages.KeyUp += new System.Windows.Forms.KeyEventHandler(this.lstImages_KeyUp);
            this.lstImages.Resize += new System.EventHandler(this.lstImages_Resize);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(650, 514);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsslInfo,
            this.tspbProgress});
            this.statusStrip.Location = new System.Drawing.Point(0, 539);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(984, 22);
            this.statusStrip.TabIndex = 2;
            this.statusStrip.Text = "statusStrip1";
            // 
            // tsslInfo
            // 
            this.tsslInfo.Name = "tsslInfo";
            this.tsslInfo.Size = new System.Drawing.Size(0, 17);
            // 
            // tspbProgress
            // 
            this.tspbProgress.Name = "tspbProgress";
            this.tspbProgress.Size = new System.Drawing.Size(200, 16);
            this.tspbProgress.Visible = false;
            // 
            // progressTimer
            // 
            this.progressTimer.Interval = 500;
            this.progressTimer.Tick += new System.EventHandler(this.progressTimer_Tick);
            // 
            // Editor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(984, 561);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.toolStrip1);
            this.Icon = global::animatedgifeditor.Properties.Resources.start;
            this.KeyPreview = true;
            this.MinimumSize = new System.Drawing.Size(1000, 400);
            this.Name = "Editor";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Animated Gif Editor";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Editor_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Editor_FormClosed);
            this.Load += new System.EventHandler(this.Editor_Load);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
            Loader.ResourceLoader.load_resources(this);
        }

        #endregion

        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton tsbtnNew;
        private System.Windows.Forms.ToolStripSplitButton tssbOpen;
        private System.Windows.Forms.ToolStripButton tsbtnSave;
        private System.Windows.Forms.ToolStripButton tsbtnSaveAs;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton tsbtnAddImage;
        private System.Windows.Forms.ToolStripButton tsbtnDeleteImage;
        private System.Windows.Forms.ToolStripButton tsbtnMoveUp;
        private System.Windows.Forms.ToolStripButton tsbtnMoveDown;
        private System.Windows.Forms.ToolStripButton tsbtnEditImage;
        private System.Windows.Forms.ToolStripButton tsbtnWriteSubtitle;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripLabel tslDelay;
        private animatedgifeditor.ToolStripNumericUpDown tsnudDelay;
        private System.Windows.Forms.ToolStripLabel tslDisposalMethod;
        private System.Windows.Forms.ToolStripComboBox tscboDisposalMethod;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripButton tsbtnShowAnimation;
        private System.Windows.Forms.ToolStripDropDownButton tsddbDisplayImage;
        private System.Windows.Forms.ToolStripMenuItem tsmiDisplayImage;
        private System.Windows.Forms.ToolStripMenuItem tsmiDifference;
        private System.Windows.Forms.ToolStripDropDownButton tsddbExport;
        private System.Windows.Forms.ToolStripMenuItem tsmiImage;
        private System.Windows.Forms.ToolStripMenuItem tsmiImageWithStart;
        private System.Windows.Forms.ToolStripMenuItem tsmiImageWithStop;
        private System.Windows.Forms.ToolStripMenuItem tsmiSelectedToFolder;
        private System.Windows.Forms.ToolStripMenuItem tsmiSelectedToNewGif;
        private System.Windows.Forms.ToolStripMenuItem tsmiConvertToAvi;
        private System.Windows.Forms.ToolStripDropDownButton tsddbHtml;
        private System.Windows.Forms.ToolStripMenuItem tsmiHtmlPage;
        private System.Windows.Forms.ToolStripMenuItem tsmiHtml5Page;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripMenuItem tsmiOpenTemplatesFolder;
        private System.Windows.Forms.ToolStripDropDownButton tsddbSubtitles;
        private System.Windows.Forms.ToolStripMenuItem tsmiImportSubtitles;
        private System.Windows.Forms.ToolStripMenuItem tsmiExportSubtitles;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripMenuItem tsmiStyleSubtitles;
        private System.Windows.Forms.ToolStripDropDownButton tsddbOptions;
        private System.Windows.Forms.ToolStripLabel tslGifRepetitions;
        private System.Windows.Forms.ToolStripComboBox tscboGifRepetitions;
        private System.Windows.Forms.ToolStripMenuItem tsmiGlobalColorTable;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
        private System.Windows.Forms.ToolStripMenuItem tsmiBuyLicense;
        private System.Windows.Forms.ToolStripMenuItem tsmiAbout;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.ListView lstImages;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel tsslInfo;
        private System.Windows.Forms.ToolStripProgressBar tspbProgress;
        private System.Windows.Forms.Timer progressTimer;
    }
}
