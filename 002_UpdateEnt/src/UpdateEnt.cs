/*
 * A step-by-step updater window, run by the main program, that shows a change log, waits until no
 * copy of that program is running from the install folder, then extracts an update archive over
 * that folder with an external RAR tool and can start the program again. The command line carries
 * everything: the caller's process id, the archive path, a readme path, a link, and the arguments
 * to pass on relaunch. The field page selects what doPage draws, the buttons move it, and a
 * half-second timer redraws it so the process list and tool check stay current.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace UpdateEnt
{
	public class UpdateEnt : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.PictureBox pictureBox;
		private System.Windows.Forms.Button btnNext;
		private System.Windows.Forms.Button btnBack;
		private System.Windows.Forms.Label lblEntityUpdater;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.ListBox listBox1;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.LinkLabel linkLabel;
		private System.Windows.Forms.CheckBox checkBox;

		/// <summary>
		/// Command-line arguments with the executable at index 0: caller id at 1, archive path at
		/// 2, readme at 3, link at 4, relaunch arguments from 5.
		/// </summary>
		private string[] progParams;
		/// <summary>
		/// Folder holding the archive; it stays null when Load rejects the launch, which Activated
		/// uses to close the window.
		/// </summary>
		private String workDir;
		/// <summary>
		/// Current wizard step, 0 to 4.
		/// </summary>
		private int page;
		
		public UpdateEnt()
		{
			InitializeComponent();
		}

		[STAThread]
		static void Main()
		{
			Application.Run(new UpdateEnt());
		}

		/// <summary>
		/// Runs the extractor named by the shell open command in the registry and waits for it to
		/// exit; true only on exit code 0, while any exception, including a missing registry key,
		/// shows a message and returns false.
		/// </summary>
		public bool UnRarFile(string Path, string RarName)
		{
			string RarExePath;
			try
			{
				if(!Path.EndsWith("\\")) Path += "\\";
				RegistryKey rarPath=Registry.ClassesRoot.OpenSubKey("WinRAR\\Shell\\Open\\Command");
				object rarPathValue=rarPath.GetValue("");
				RarExePath=rarPathValue.ToString();
				rarPath.Close();
				int i=0;
				// A quoted command such as "C:\A B\x.exe" "%1" is searched for a space only after
				// the closing quote, so spaces inside the path are kept.
				if(RarExePath[0]=='"')
				{
					i=RarExePath.IndexOf('"',2);
				}
				i=RarExePath.IndexOf(' ',i);
				if(i>-1)
				{
					RarExePath=RarExePath.Substring(0,i);   
				}           
				// Extracts with overwriting into Path and excludes the updater's own executable,
				// which is still running during the extraction.
				string strParameter=" X -ap\"Entity 2.1\" -o+ -x\"Entity 2.1\\UpdateEnt.exe\" \"" + RarName + "\" \"" + Path + "\"";
				ProcessStartInfo psiStartInfo= new ProcessStartInfo();
				psiStartInfo.FileName=RarExePath;
				psiStartInfo.Arguments=strParameter;
				psiStartInfo.WindowStyle=ProcessWindowStyle.Normal;
				psiStartInfo.WorkingDirectory=Path;
				Process prStartProcess=new Process();
				prStartProcess.StartInfo=psiStartInfo;
				prStartProcess.Start();
				prStartProcess.WaitForExit();
				return prStartProcess.ExitCode==0;
			}   
			catch(Exception ex)
			{
				MessageBox.Show("ERROR\n"+ex.Message+"\nDo you have WinRar Installed?");
				return false;
			}
		}

		private void UpdateEnt_Load(object sender, System.EventArgs e)
		{
			lblEntityUpdater.Text += Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString();

			// At least five entries are required, because index 4 is read on the release-notes
			// page.
			progParams = Environment.GetCommandLineArgs();
			bool isEnt = true;
			if(progParams.Length<5)
				isEnt=false;
			else
			{
				try	{
					// The launch counts as internal only when the given process id belongs to a
					// program whose product name is entity; a failed lookup leaves isEnt true.
					Process mainProcess = Process.GetProcessById(Int32.Parse(progParams[1]));
					if (mainProcess.MainModule.FileVersionInfo.ProductName.ToLower() != "entity") isEnt=false;
				} catch {}
			}
			if(!isEnt)
			{
				MessageBox.Show("This is not meant to be run standalone. It is used internally by Entity.");
				return;
			}
			workDir = progParams[2].Substring(0,progParams[2].LastIndexOf("\\"));	//working directory
			Show();
		}

		/// <summary>
		/// Prunes and refills listBox1 with "[id] path" entries for processes named Entity loaded
		/// from workDir, optionally asking each listed one to close, and returns how many entries
		/// remain.
		/// </summary>
		private int checkRunningInstances( Boolean killAll )
		{
			Boolean noneRunning = true;
			listBox1.SuspendLayout();

			// Walks backwards so RemoveAt does not shift entries that have not yet been visited.
			for(int i = listBox1.Items.Count-1; i>=0;i--)
			{
				string Name=listBox1.Items[i].ToString();
				int x = Name.IndexOf('[')+1;
				// "[1234] C:\App\Entity.exe" gives x = 1 and ']' at 5, so Substring(1, 4) yields
				// "1234".
				Name = Name.Substring(x, Name.IndexOf(']')-x);
				try
				{
					Process a = Process.GetProcessById(Int32.Parse(Name));
					if(killAll)
					{
						a.CloseMainWindow();
						listBox1.Items.RemoveAt(i);
					}
				}
				catch
				{
					// The lookup throws for a process that has exited, so its entry is dropped.
					listBox1.Items.RemoveAt(i);
				}
			}

			Process[] processInfo=Process.GetProcessesByName("Entity");
			for(int i=0;i<processInfo.Length;i++)
			{
				try
				{
					for(int x=0;x<processInfo[i].Modules.Count;x++)
					{
						if( processInfo[i].Modules[x].FileName.Substring(0,processInfo[i].Modules[x].FileName.LastIndexOf("\\")) == workDir)
						{
							noneRunning=false;
							string filePath = processInfo[i].MainModule.FileName;
							if(listBox1.Items.IndexOf(  "["+processInfo[i].Id+"] "+filePath ) == -1)
							{
								listBox1.Items.Add("["+processInfo[i].Id+"] "+filePath);
							}
							break;
						}
					}
				}
				catch {}
			}

			listBox1.ResumeLayout();

			if(!noneRunning)
			{
				if(!listBox1.Visible) 
					listBox1.Visible = true;
				else listBox1.Refresh();
			}

			return listBox1.Items.Count;
		}

  
		/// <summary>
		/// Draws the step held in page, not pageNum; the timer calls it repeatedly, so costly work
		/// on steps 1 and 2 is guarded so it runs once.
		/// </summary>
		private void doPage(int pageNum)
		{
			SuspendLayout();
			textBox1.ForeColor = SystemColors.ControlText;
			btnNext.ForeColor = SystemColors.ControlText;
			btnNext.UseVisualStyleBackColor = true;
			btnNext.Enabled = true;

			switch (page)
			{
				case 0:			//Start page
					textBox1.Text = "Thank you for choosing to use Entity.  Before continuing, please close any open instances of Entity.";
					textBox1.SelectionLength=0;
					btnNext.Text = "&Next";
					listBox1.Visible=false;
					linkLabel.Visible=false;
					break;
				case 1:	//Release Notes
					// The Tag marks what the list holds, so the readme is read only once even
					// though the timer redraws this step.
					if((string)listBox1.Tag!="readme")
					{
						textBox1.Text = "The following change log shows the additions and changes to Entity.";
						listBox1.Items.Clear();
						listBox1.Tag="readme";
						string readme=null;
						string link=null;
						if(progParams[3] != null && progParams[3] != "") readme=progParams[3];
						if(progParams[4] != null && progParams[4] != "") link=progParams[4];

						if(readme!=null)
						{
							StreamReader reader = File.OpenText(readme);
							try { while(!reader.EndOfStream) listBox1.Items.Add(reader.ReadLine()); }
							finally { reader.Close(); }
						}
						if(link!=null)
						{
							// The link argument is "target,text"; without a comma the whole value
							// is both the target and the text.
							string[] parts=link.Split(',');

							if(parts.Length>1)	linkLabel.Text=parts[1];
							else linkLabel.Text=link;

							linkLabel.Links.Remove(linkLabel.Links[0]);
							linkLabel.Links.Add(0,parts[0].Length,parts[0]);
						}
						btnNext.Text="&Next";
					}
					listBox1.Visible=true;
					if(linkLabel.Links.LinksAdded==true)	linkLabel.Visible=true;
					break;
				case 2:			//Checking for instances of Entity running
					if((string)listBox1.Tag!="procs")
					{
						listBox1.Items.Clear();
						listBox1.Tag="procs";
						linkLabel.Visible=false;
					}
					
					if(checkRunningInstances(false) > 0)
					{
						textBox1.Text="The following instances need to be closed before continuing. You may press 'Stop All', but any unsaved data will be lost.";
						textBox1.ForeColor=Color.Firebrick;
						btnNext.Text="&Stop All";
						btnNext.ForeColor = SystemColors.ControlLightLight;
						btnNext.BackColor = Color.Firebrick;
						listBox1.Visible=true;
						linkLabel.Visible=false;
					}
					else
					{
						textBox1.Text="No copies of Entity were found running, press 'Install' to update.";
						btnNext.Text="&Install";
						try
						{
							// Probing the same key as UnRarFile; if it throws, Install is disabled
							// and a download link is shown instead.
							RegistryKey rarPath=Registry.ClassesRoot.OpenSubKey("WinRAR\\Shell\\Open\\Command");
							rarPath.GetValue("");
							rarPath.Close();
							linkLabel.Visible=false;
							btnNext.Enabled=true;
						}
						catch (Exception)
						{
							// Skipped while the link is visible, so that timer redraws do not
							// rebuild it.
							if(!linkLabel.Visible)
							{ 
								string Link="http://www.rarlab.com/download.htm";
								linkLabel.Text=Link;
								linkLabel.Links.Clear();
								linkLabel.Links.Add(0,Link.Length,Link);
								linkLabel.Visible=true;
							}
							textBox1.Text="WinRar not found. It is required to complete installation. Please follow the link below, install " +
								"the appropriate WinRar, then click Install to finish the update.";
							btnNext.Enabled=false;
						}
					}
					break;
				case 3:			//Perform Update
					// After extraction page moves to 4, and the next timer tick draws the closing
					// screen.
					if(progParams.Length>1)
					{
						if(UnRarFile(workDir, progParams[2]))
						{
							textBox1.Text = "Install finished with no errors.";
							checkBox.Visible=true;
						}
						else
						{
							textBox1.Text = "There was an error while installing.";
						}
					}
					page++;
					break;
				case 4:			//Ending Screen
					btnBack.Visible=false;
					btnNext.Text="&Close";
					break;
			}
			ResumeLayout();
		}


		private void btnBack_Click(object sender, System.EventArgs e)
		{
			page--;
			if(page == 0)
				btnBack.Enabled = false;
			doPage(page);
		}

		/// <summary>
		/// Acts on the button caption with the mnemonic ampersand removed, because the same button
		/// serves as Next, Stop All, Install and Close.
		/// </summary>
		private void btnNext_Click(object sender, System.EventArgs e)
		{
			switch(btnNext.Text.Replace("&","").ToLower())
			{
				case "close":
					if(checkBox.Visible && checkBox.Checked)
					{
						string args="";
						for(int i=5;i<progParams.Length;i++)
							//quoted whole, with the backslashes before a quote or the end doubled
							args+="\""+Regex.Replace(Regex.Replace(progParams[i],@"(\\*)""",@"$1$1\"""),@"(\\+)$","$1$1")+"\" ";
						// For example, C:\dir\ becomes "C:\dir\\" and a\"b becomes "a\\\"b", so
						// entity.exe receives each argument exactly as it was passed in.
						Process.Start(workDir+"\\entity.exe",args);
					}
					Close();
					return;
				case "install":
				case "next":
					page++;
					if(page > 0) btnBack.Enabled = true;
					doPage(page);
					break;
				case "stop all":
					// Stopped processes leave the list on a later check; the timer then shows
					// Install once none remain.
					checkRunningInstances(true);
					break;
			}
		}

		private void timer1_Tick(object sender, System.EventArgs e)
		{
			// Step 3 is never redrawn here, so the extraction cannot run twice.
			if(page!=3) doPage(page);

			if(page==2)
			{
				if(checkRunningInstances(false)==0)
				{	listBox1.Visible=false;	}
				else
					listBox1.Visible=true;
				
			}
		}

		private void UpdateEnt_Activated(object sender, System.EventArgs e)
		{
			// Load returns early without closing for a standalone launch, so the first activation
			// closes the window.
			if(workDir==null) Close();
		}

		private void linkLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
            // LinkData holds the target set on step 1 or step 2, opened with the shell.
            ProcessStartInfo Link = new ProcessStartInfo(e.Link.LinkData.ToString());
			Process.Start(Link);
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// The timer starts enabled at 500 ms when the form is built, and the reload box starts
		/// checked but hidden until a successful install.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.btnNext = new System.Windows.Forms.Button();
			this.btnBack = new System.Windows.Forms.Button();
			this.lblEntityUpdater = new System.Windows.Forms.Label();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.listBox1 = new System.Windows.Forms.ListBox();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.linkLabel = new System.Windows.Forms.LinkLabel();
			this.checkBox = new System.Windows.Forms.CheckBox();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
			this.SuspendLayout();
			// 
			// pictureBox
			// 
			this.pictureBox.Image = global::UpdateEnt.Properties.Resources.Entity;
			this.pictureBox.Location = new System.Drawing.Point(11, 8);
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new System.Drawing.Size(192, 338);
			this.pictureBox.TabIndex = 0;
			this.pictureBox.TabStop = false;
			// 
			// btnNext
			// 
			this.btnNext.Location = new System.Drawing.Point(526, 323);
			this.btnNext.Name = "btnNext";
			this.btnNext.Size = new System.Drawing.Size(75, 23);
			this.btnNext.TabIndex = 2;
			this.btnNext.Text = "&Next";
			this.btnNext.UseVisualStyleBackColor = true;
			this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
			// 
			// btnBack
			// 
			this.btnBack.Enabled = false;
			this.btnBack.Location = new System.Drawing.Point(443, 323);
			this.btnBack.Name = "btnBack";
			this.btnBack.Size = new System.Drawing.Size(75, 23);
			this.btnBack.TabIndex = 3;
			this.btnBack.Text = "&Back";
			this.btnBack.UseVisualStyleBackColor = true;
			this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
			// 
			// lblEntityUpdater
			// 
			this.lblEntityUpdater.AutoSize = true;
			this.lblEntityUpdater.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblEntityUpdater.Location = new System.Drawing.Point(228, 15);
			this.lblEntityUpdater.Name = "lblEntityUpdater";
			this.lblEntityUpdater.Size = new System.Drawing.Size(196, 29);
			this.lblEntityUpdater.TabIndex = 4;
			this.lblEntityUpdater.Text = "Entity Updater v";
			// 
			// textBox1
			// 
			this.textBox1.BackColor = System.Drawing.SystemColors.Control;
			this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.textBox1.Location = new System.Drawing.Point(233, 52);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(350, 56);
			this.textBox1.TabIndex = 5;
			this.textBox1.Text = "Thank you for choosing to use Entity.  Before continuing, please close any open in" +
				"stances of Entity.";
			// 
			// listBox1
			// 
			this.listBox1.Font = new System.Drawing.Font("Courier New", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.listBox1.FormattingEnabled = true;
			this.listBox1.HorizontalScrollbar = true;
			this.listBox1.ItemHeight = 16;
			this.listBox1.Location = new System.Drawing.Point(215, 109);
			this.listBox1.Name = "listBox1";
			this.listBox1.Size = new System.Drawing.Size(386, 180);
			this.listBox1.TabIndex = 6;
			this.listBox1.Visible = false;
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 500;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// linkLabel
			// 
			this.linkLabel.AutoSize = true;
			this.linkLabel.Location = new System.Drawing.Point(212, 292);
			this.linkLabel.Name = "linkLabel";
			this.linkLabel.Size = new System.Drawing.Size(55, 13);
			this.linkLabel.TabIndex = 7;
			this.linkLabel.TabStop = true;
			this.linkLabel.Text = "linkLabel1";
			this.linkLabel.Visible = false;
			this.linkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel_LinkClicked);
			// 
			// checkBox
			// 
			this.checkBox.AutoSize = true;
			this.checkBox.Checked = true;
			this.checkBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBox.Location = new System.Drawing.Point(260, 164);
			this.checkBox.Name = "checkBox";
			this.checkBox.Size = new System.Drawing.Size(123, 17);
			this.checkBox.TabIndex = 8;
			this.checkBox.Text = "Reload Entity on exit";
			this.checkBox.UseVisualStyleBackColor = true;
			this.checkBox.Visible = false;
			// 
			// UpdateEnt
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(613, 358);
			this.Controls.Add(this.checkBox);
			this.Controls.Add(this.linkLabel);
			this.Controls.Add(this.listBox1);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.lblEntityUpdater);
			this.Controls.Add(this.btnBack);
			this.Controls.Add(this.btnNext);
			this.Controls.Add(this.pictureBox);
			this.Name = "UpdateEnt";
			this.Text = "Entity Updater";
			this.Load += new System.EventHandler(this.UpdateEnt_Load);
			this.Activated += new System.EventHandler(this.UpdateEnt_Activated);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}
