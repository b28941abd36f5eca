using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using velrito.winclient.ClientExecuteUtils;
using System.IO;

namespace velrito.winclient.StartBrowserClient
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class StartBrowserClientForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components;

		private velrito.winclient.ClientExecuteUtils.ClientExecuteUtilsClass clientExecuteUtils = null;
		public StartBrowserClientForm(String[] args)
		{
			/*
			 * args[0] = vishuparameter
			 * args[1] = Parameter
			 * args[n] = Parameter
			 **/
			InitializeComponent();

			String servlet = args[0];
			String username = Environment.GetEnvironmentVariable("USERNAME");

			getClientExecuteUtils();
			
			String urlParameters = "executeAction.do?parameterIdentifier="+clientExecuteUtils.encode(servlet);
			
			for (int i=1;i<args.Length;i++){
				// Each argument after the first needs an "="; otherwise IndexOf gives -1 and
				// Substring throws. The name stops at the first "=", so the value may contain
				// more.
				String parameterName = args[i].Substring(0,args[i].IndexOf("="));
				String parameterValue = args[i].Substring(args[i].IndexOf("=")+1,args[i].Length-(parameterName.Length+1));

				if(parameterValue.StartsWith("mailto:")){
					parameterValue = parameterValue.Substring((parameterValue.IndexOf(":")+1));
				}

				// Name and value are URL-encoded, so that "&", "#", "%", "+" or spaces in them cannot
				// change the request, e.g. "x&y" becomes "x%26y".
				parameterValue = clientExecuteUtils.encode(parameterValue);
				
				urlParameters = urlParameters+"&p="+clientExecuteUtils.encode(parameterName)+"||"+parameterValue;
				
			}
			
			clientExecuteUtils.startWindowsBrowserClient(urlParameters,username, 550,450," ");

		}
		

		//#########################################################################//
		
		private ClientExecuteUtilsClass getClientExecuteUtils(){
			if(this.clientExecuteUtils == null){
				this.clientExecuteUtils = new ClientExecuteUtilsClass();
			}
			return this.clientExecuteUtils;
		}
		

		//#########################################################################//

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
			this.components = new System.ComponentModel.Container();
			this.Size = new System.Drawing.Size(300,300);
			this.Text = "Form1";
		}
		#endregion

		/**
		 * startParameter given from registered browser client as command line
		 * parameter with first parameter as servlet-parameter and second as
		 * parameter list.
		 * */
		[STAThread]
		static void Main(string[] args)
		{
			/**
			 * workaround for startproblems (first start does not always worked)
			  * */			
			if(args.Length==0){
				StreamReader sr = new StreamReader(@"z:\.$CONN_INFO$.$$$");
				
				String serverparameter = sr.ReadToEnd();
				Console.WriteLine(serverparameter);
				sr.Close();
				MessageBox.Show("No Parameters specified!");
			}else{
				// All work happens in the constructor; args is non-empty here, as args[0]
				// requires.
				new StartBrowserClientForm(args);
			}
		}
	}
	
}
