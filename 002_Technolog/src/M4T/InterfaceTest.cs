/*
 * Checks the link to a device by reading tags 0x2040, 0x2041 and 0x2042 a set number of times. On
 * a serial connection it can first raise the port speed. A finally block then sets the saved speed
 * back whether the loop ends normally, fails or is cancelled, and it swallows errors during that
 * restore so they cannot replace the loop's own exception.
 */
using System;
using System.Windows.Forms;

using Galsanor.Comms.Connections;
using Galsanor.Comms.Protocols;

namespace Technolog.M4T
{
	public class InterfaceTest: Test
	{
		[Parameter( Name = "повышенная скорость порта", Editor = EditorKind.BaudRate )]
		public BaudRate highSpeed = BaudRate.Undefined;

		[Parameter( Name = "количество запросов" )]
		public int iterations;

		private VSLabel stConnect;
		private VSProgressBar stCheck;

		public InterfaceTest( TestSet Set, string Name, string Description, string[] Args )
		   : base( Set, Name, Description, Args )
		{
			stConnect = new VSLabel( this, 0, "запрос сеанса связи", "" );
			stCheck = new VSProgressBar( this, 1, "тест интерфейса" );
		}

		protected override void InternalExecute()
		{
			M4TestSet ts = OwnerSet as M4TestSet;

			stConnect.Active = true;

			BaudRate currentBPS = BaudRate.Undefined;
			try
			{
				byte[] data = ts.Connect();
				ts.conn.ReadTimeout = 3000;
				stConnect.Text = "OK, ответ " + BitConverter.ToString( data ).Replace( '-', ' ' );

				if ( ts.conn is SerialPortConnection )
				{
					currentBPS = ( ts.conn as SerialPortConnection ).BaudRate;
					// currentBPS is recorded on any serial connection, so the restore below also
					// runs when the speed was not changed.
					if ( highSpeed >= 0 && currentBPS != highSpeed )
						ts.SetBaudrate( 0xFF, highSpeed );
				}
			}
			catch ( Exception e )
			{
				stConnect.Text = e.Message;
				throw;
			}

			try
			{
				stCheck.Active = true;
				for ( int i = 0; i < iterations; i++ )
				{
					CheckCancel();

					ts.readTags( 255, new int[ 3 ], new int[] { 0x2040, 0x2041, 0x2042 } );
					// For example, with 200 iterations, i = 49 shows 25.
					stCheck.Progress = ( int )( ( i + 1 ) * 100.0 / iterations );
				}
			}
			finally
			{
				try
				{
					//Возвращаем прежнюю скорость, если она была ниже тестовой
					if ( ts.conn is SerialPortConnection && currentBPS != BaudRate.Undefined )
						ts.SetBaudrate( 0xFF, currentBPS );
				}
				catch ( Exception ) { }
			}
		}
	}
}
