/*
 * Wraps a WCF service channel in a COM-visible object so COM clients can call its data-provider
 * and business operations through Variant-style object parameters. Set_Appserver opens the channel
 * and must come first, since every method calls through the shared com field. ProgramLogin then
 * records the login data that InicializaServer replays to reopen the channel and log in again.
 * Several methods catch CommunicationException, reconnect that way and retry once. Most other
 * failures come back to the COM caller as COMException.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;
using System.ServiceModel.Channels;
using KNmRelccBD.ServiceReference;

namespace KNmRelccBD
{
    /// <summary>
    /// The COM interface for the members outside Midas.IAppServer; its fixed Guid is the identity
    /// COM clients bind to, so it must stay stable for existing callers.
    /// </summary>
    [Guid("A6EB7885-2EFA-43C9-8903-9A269A2563EB")]
    [ComVisible(true)]
    public interface IRelayGateway
    {
        #region "Comun"

        /// <summary>
        /// Must be called before any other member, because it creates the channel the others use.
        /// </summary>
        void Set_Appserver(string pStServidor, string pStPuerto);

        /// <summary>
        /// Returns the service's result code; InicializaServer treats 1 as a failed login.
        /// </summary>
        int ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError);

        int Generic(Object pDataIN, out Object pDataOUT);

        #endregion

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object pDataOUT);

        int GenerarRMT(Object pDataIN);

        void AsignaEmpresa(Object pDataIN);

        int EjecutarSQL(Object pDataIN, out Object pDataOUT, out string pStError);

    }

    /// <summary>
    /// Exposed to COM under a fixed ProgId and Guid; AutoDual also gives clients a class interface
    /// that includes the IAppServer members.
    /// </summary>
    [Guid("FB09F942-204E-41C0-99E7-EAE6DC3C9C65")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmRelccBD.KNmRelcc")]
    [ComVisible(true)]
    public class KNmRelcc : IRelayGateway, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Text appended after the exception type name in the COMException messages for timeouts
        /// and for communication errors that are not retried.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Service channel proxy; it stays null until Set_Appserver runs, so earlier calls fail
        /// with a NullReferenceException.
        /// </summary>
        IKNmRelccWCF com;

        public KNmRelcc()
        {
        }

        /// <summary>
        /// The last login input, kept so InicializaServer can log in again with the same data.
        /// </summary>
        private Object g_data_in;
        private Object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Server and port from the last Set_Appserver call, reused when reconnecting.
        /// </summary>
        private string g_servidor;
        private string g_puerto;

        /// <summary>
        /// Rebuilds the channel from the stored server and port, then logs in again with the stored
        /// input. It needs a prior Set_Appserver and ProgramLogin. A login result of 1 becomes a
        /// COMException carrying the service's error text.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_puerto);
            //LOGIN
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            { throw new COMException(g_Txterror); }
        }

        #region Comun

        /// <summary>
        /// Forwards the call to the service. A CommunicationException makes it reconnect and retry
        /// once, while a TimeoutException reconnects but still throws, so the caller must repeat
        /// the call.
        /// </summary>
        public Object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref Object OwnerData)
        {
            try
            {
                Object lret = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM sees as a Null variant
                // rather than an empty one.
                if (lret == null) { return DBNull.Value; }
                return lret;
            }
            catch (System.ServiceModel.FaultException fault)
            {
                // FaultException derives from CommunicationException, so this catch must stay
                // first; otherwise a service-side fault would trigger a reconnect and retry.
                throw new COMException(fault.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                Object lret = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (lret == null) { return DBNull.Value; }
                return lret;
            }
            catch (TimeoutException texp)
            {
                InicializaServer();

                throw new COMException(texp.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Converts the COM arguments to the array form the contract expects. Unlike most members,
        /// it also reconnects and retries once on a TimeoutException.
        /// </summary>
        public Object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref Object Params, ref Object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null) { CommandText = ""; }

            // A DBNull parameter becomes an empty string, so the next step sends it as the array
            // {""}.
            if (Params is System.DBNull) { Params = ""; }

            object[] lParams;
            // An array passes through unchanged; any single value is wrapped, e.g. 5 becomes {5}.
            if (Params is object[] && !(Params is System.DBNull))
                lParams = (object[])Params;
            else
            {
                lParams = new object[1];
                lParams[0] = Params;
            }

            try
            {
                Object lret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref lParams, ref OwnerData);
                // On success the caller's Params is overwritten with an empty string; the
                // service's updated lParams is not copied back.
                Params = "";
                return lret;
            }
            catch (System.ServiceModel.FaultException fault)
            {
                throw new COMException(fault.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                Object lret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref lParams, ref OwnerData);
                Params = "";
                return lret;
            }
            catch (TimeoutException)
            {
                InicializaServer();

                Object lret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref lParams, ref OwnerData);
                Params = "";
                return lret;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// A DBNull Data is sent as {""}. Any other value is cast to object[] before the try, so a
        /// non-array fails with an InvalidCastException that is not wrapped in a COMException.
        /// </summary>
        public Object AS_DataRequest(string ProviderName, Object Data)
        {
            object[] lData;
            if (!(Data is System.DBNull))
                lData = (object[])Data;
            else
            {
                lData = new object[1];
                lData[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, lData);
            }
            catch (System.ServiceModel.FaultException fault)
            {
                throw new COMException(fault.Message);
            }
            catch (CommunicationException)
            {
                // Only communication errors reconnect and retry; timeouts go straight to a
                // COMException.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, lData);
            }
            catch (TimeoutException texp)
            {
                throw new COMException(texp.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Same pattern: reconnect and retry once on a communication error, otherwise wrap the
        /// error in a COMException.
        /// </summary>
        public Object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException fault)
            {
                throw new COMException(fault.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                return com.AS_GetProviderNames();
            }
            catch (TimeoutException texp)
            {
                throw new COMException(texp.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Forwards OwnerData by reference, so the service's changes reach the COM caller.
        /// </summary>
        public Object AS_GetParams(string ProviderName, ref Object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException fault)
            {
                throw new COMException(fault.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException texp)
            {
                throw new COMException(texp.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Row is passed as is, without array conversion.
        /// </summary>
        public Object AS_RowRequest(string ProviderName, Object Row, int RequestType, ref Object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException fault)
            {
                throw new COMException(fault.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException texp)
            {
                throw new COMException(texp.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Does not reconnect: every failure becomes a COMException, and a communication error
        /// carries only its own message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref Object Params, ref Object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException fault)
            {
                throw new COMException(fault.Message);
            }
            catch (CommunicationException cexp)
            {
                throw new COMException(cexp.Message);
            }
            catch (TimeoutException texp)
            {
                throw new COMException(texp.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Stores the endpoint for later reconnects and replaces com with a new channel; the
        /// previous channel is not closed here.
        /// </summary>
        public void Set_Appserver(string pStServidor, string pStPuerto)
        {
            g_servidor = pStServidor;
            g_puerto = pStPuerto;

            com = new ServiceWrapper<IKNmRelccWCF>(pStServidor, pStPuerto).Channel;
        }

        /// <summary>
        /// Saves the login input before calling, even if the call later fails, so reconnects reuse
        /// it. p_data_in must be an object[], or the cast fails and becomes a COMException.
        /// </summary>
        public int ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;

                object[] objSendData = (object[])p_data_in;

                object[] databack;

                int lint = com.ProgramLogin(objSendData, out databack, out p_txtError);

                p_data_out = databack;

                return lint;

            }
            catch (System.ServiceModel.FaultException fault)
            {
                throw new COMException(fault.Message);
            }
            catch (CommunicationException cexp)
            {
                // Communication and timeout failures are not thrown: the method returns 0 with the
                // error text, and p_data_out is a boxed 0. Because of this, InicializaServer does
                // not throw in these cases.
                p_data_out = 0;
                p_txtError = cexp.Message;
                return 0;
            }
            catch (TimeoutException texp)
            {
                p_data_out = 0;
                p_txtError = texp.Message;
                return 0;
            }
            catch (Exception e)
            { throw new COMException(e.Message); }
        }

        /// <summary>
        /// A DBNull input is sent as {""}, and anything else is cast to object[] outside the try.
        /// Communication errors are not retried here.
        /// </summary>
        public int Generic(Object pDataIN, out Object pDataOUT)
        {
            object[] objSendData;
            if (pDataIN is System.DBNull)
            {
                objSendData = new object[1];
                objSendData[0] = "";
            }
            else
                objSendData = (object[])pDataIN;

            try
            {
                object[] objReceivedData;

                int lint = com.Generic(objSendData, out objReceivedData);

                pDataOUT = objReceivedData;

                return lint;
            }
            catch (System.ServiceModel.FaultException fault)
            {
                throw new COMException(fault.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (TimeoutException texp)
            {
                throw new COMException(texp.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        #endregion

        #region Etributaria
        /// <summary>
        /// Members in this region never reconnect. Their messages join the exception type name and
        /// text with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException fault)
            {
                throw new COMException(fault.Message);
            }
            catch (CommunicationException cexp)
            {
                throw new COMException(cexp.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException texp)
            {
                throw new COMException(texp.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException fault)
            {
                throw new COMException(fault.Message);
            }
            catch (CommunicationException cexp)
            {
                throw new COMException(cexp.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException texp)
            {
                throw new COMException(texp.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// The program array is cast to object[] inside the try, so a wrong type comes back as a
        /// COMException.
        /// </summary>
        public void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object pDataOUT)
        {
            try
            {
                object[] objReceivedData;
                object[] objSendData = (object[])pArrPrograma;
                com.BuscarPathProgramaArreglo(objSendData, pStParams, pStTipUsua, pStCodUsua, out objReceivedData);
                pDataOUT = objReceivedData;
            }
            catch (System.ServiceModel.FaultException fault)
            {
                throw new COMException( fault.Message);
            }
            catch (CommunicationException cexp)
            {
                throw new COMException(cexp.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException texp)
            {
                throw new COMException(texp.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result unchanged.
        /// </summary>
        public int GenerarRMT(Object pDataIN)
        {
            try
            {
                object[] objSendData = (object[])pDataIN;
                return com.GenerarRMT(objSendData);
            }
            catch (System.ServiceModel.FaultException fault)
            {
                throw new COMException(fault.Message);
            }
            catch (CommunicationException cexp)
            {
                throw new COMException(cexp.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException texp)
            {
                throw new COMException(texp.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// The input must be an object[]; the service call returns nothing.
        /// </summary>
        public void AsignaEmpresa(Object pDataIN)
        {
            try
            {
                object[] objSendData = (object[])pDataIN;
                 com.AsignaEmpresa(objSendData);
            }
            catch (System.ServiceModel.FaultException fault)
            {
                throw new COMException(fault.Message);
            }
            catch (CommunicationException cexp)
            {
                throw new COMException(cexp.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException texp)
            {
                throw new COMException(texp.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Retries once after a communication error by reconnecting and resending the same input.
        /// On a timeout it reconnects and throws, so the next call uses a fresh channel.
        /// </summary>
        public int EjecutarSQL(Object pDataIN, out Object pDataOUT, out string pStError)
        {
            object[] objSendData;
            object[] objReceivedData;

            int lint;
            try
            {
                objSendData = (object[])pDataIN;
                lint = com.EjecutarSQL(objSendData, out objReceivedData, out pStError);
                pDataOUT = objReceivedData;
                return lint;
            }

            catch (System.ServiceModel.FaultException fault)
            {
                throw new COMException(fault.Message);
            }

            catch (CommunicationException)
            {
                InicializaServer();

                objSendData = (object[])pDataIN;
                lint = com.EjecutarSQL(objSendData, out objReceivedData, out pStError);
                pDataOUT = objReceivedData;
                return lint;
            }

            catch (TimeoutException texp)
            {
                InicializaServer();

                throw new COMException(texp.GetType().FullName + "  " + Message);
            }

            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }

        }
        #endregion

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// Uses Abort for a faulted channel because Close on a faulted WCF channel throws;
        /// otherwise it closes normally.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                    ((IClientChannel)com).Abort();
                else
                    ((IClientChannel)com).Close();
            }
        }
    }
}
