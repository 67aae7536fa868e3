using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace Interface
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button button1;

		private enum RegKind 
		{
			RegKind_Default = 0,
			RegKind_Register = 1,
			RegKind_None = 2
		}
		private System.Type objType;
		private Object objServer; // to remote object

		[DllImport("oleaut32.dll", CharSet=CharSet.Unicode, PreserveSig=false)]
		private static extern void LoadTypeLibEx(String strTypeLibName, RegKind regKind, 
			[MarshalAs(UnmanagedType.Interface)] out Object typeLib);

		public void CreateAssembly()
		{
			// get the registry key for the server associated with the C# vtable ATL COM Server
			Microsoft.Win32.RegistryKey key = 
				Microsoft.Win32.Registry.LocalMachine;

			Microsoft.Win32.RegistryKey cs =
				key.OpenSubKey("SOFTWARE\\CLASSES\\CLSID\\{9628E269-452A-4F42-B80C-B3CA15F06FA2}\\LocalServer32");

			// get the name of the type library from the registry
			Object myObject = cs.GetValue(""); 

			// remove quotes from around the string
			char[] chars = {'"'};

			// extract the path from the string
			String myString = myObject.ToString().TrimStart(chars);
			// Only surrounding quotes are stripped, so a registry value that carries command-line
			// arguments after the path would still reach LoadTypeLibEx.
			myString = myString.TrimEnd(chars);
			cs.Close();

			// Get the object reference to the type library using the name
			Object Typelib;
			// RegKind_None loads the type library without writing any registration entries; the
			// path is the server executable read from LocalServer32, so its embedded type library
			// is what gets loaded.
			LoadTypeLibEx(myString, RegKind.RegKind_None, out Typelib);

			if (Typelib == null)
				MessageBox.Show("LoadTypeLibEx failed.");
			else
			{
				// Create the type library converter
				TypeLibConverter TypeLibConv = new TypeLibConverter();
			
				// Create our ConversionEventHandler callback 
				ConversionEventHandler eventHandler = new ConversionEventHandler();

				// Convert the typelibrary to an assembly
				asm = TypeLibConv.ConvertTypeLibToAssembly(Typelib, 
					"temp.dll",
					0, 
					eventHandler,
					null,
					null,
					null,
					null);
			}
		}

		/// <summary>
		/// Invoked by the event delegate when the server raises Alarm, and shows msg in a message
		/// box.
		/// </summary>
		public void Alarm(int msg)
		{
			MessageBox.Show("Server fired an event " + msg.ToString(), "Success");
		}
		private System.ComponentModel.Container components = null;

		System.Delegate handler = null; // to receive a server event

		System.Reflection.EventInfo ei = null; 

		private System.Reflection.Emit.AssemblyBuilder asm = null;

		public Form1()
		{
			InitializeComponent();
			// Must run before the event lookup below, since asm is null until the conversion
			// succeeds.
			CreateAssembly();
			// Create instance of the remote object using CLSID
			// Can't instantiate directly because the type is unknown
			// at compile-time
			System.Guid clsid = new Guid("9628E269-452A-4F42-B80C-B3CA15F06FA2");
			objType = Type.GetTypeFromCLSID(clsid);
			objServer = Activator.CreateInstance(objType);

			try
			{
				Type [] types = asm.GetTypes();
				foreach(Type t in types)
				{
					// Only coclass types are searched for Alarm; each match replaces ei and
					// handler, so the last matching type wins.
					if(t.IsCOMObject)
					{
						// get the event info
						ei = t.GetEvent("Alarm");

						if(ei != null)
						{
							// create a delegate and assign it 
							handler = Delegate.CreateDelegate(
								ei.EventHandlerType,
								this,
								"Alarm", false);

							// if the function matches the delegate
							// then go ahead and add it
							if (handler.Target != null)
								ei.AddEventHandler(objServer, handler);
						}
					}
				}
			}
			catch(System.Exception e)
			{
					MessageBox.Show(e.Message + e.InnerException + 
											  e.StackTrace + e.TargetSite +e.HelpLink);
			}

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(80, 64);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(96, 23);
			this.button1.TabIndex = 0;
			this.button1.Text = "Get server event";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(264, 173);
			this.Controls.Add(this.button1);
			this.Name = "Form1";
			this.Text = "Testing Connection Points";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Windows Forms and the COM object it creates both need a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			Start();
		}

		private void Start()
		{
			// Late-bound call by name, since objType has no compile-time interface here.
			this.objType.InvokeMember("Start",
				BindingFlags.InvokeMethod, null, this.objServer, null);
		}
	}


	// Notification sink passed to the TypeLibConverter
	public class ConversionEventHandler: ITypeLibImporterNotifySink
	{
		// Method not used
		public void ReportEvent(ImporterEventKind eventKind, 
							int eventCode, 
							string eventMsg)
		{}

		// References to other type libraries are not resolved
		public Assembly ResolveRef(Object typeLib)
		{
			// Returning null gives the converter no assembly for referenced type libraries.
			return null;
		}
	}
}
