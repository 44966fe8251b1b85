using System;
using System.Diagnostics;
using System.Web.Services;
using System.ComponentModel;
using System.Web.Services.Protocols;

namespace Alvedor.InfoCenter.OnPremisesBackend.OuAuthService {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ServiceSoap", Namespace="http://www.alvedor.example/webservice/alvedor_OUAuth")]
    public partial class Service : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback OUAuthOperationCompleted;
        
        private System.Threading.SendOrPostCallback CheckNewerOUOperationCompleted;
        
        private System.Threading.SendOrPostCallback CheckNewerMajorUpdateOperationCompleted;
        
        private System.Threading.SendOrPostCallback LogOUSuccessOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetOUInfoOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public Service() {
            this.Url = global::Alvedor.InfoCenter.OnPremisesBackend.Properties.Settings.Default.Alvedor_InfoCenter_OnPremisesBackend_OuAuthService_Service;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        new public string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        /// <remarks/>
        new public bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event OUAuthCompletedEventHandler OUAuthCompleted;
        
        /// <remarks/>
        public event CheckNewerOUCompletedEventHandler CheckNewerOUCompleted;
        
        /// <remarks/>
        public event CheckNewerMajorUpdateCompletedEventHandler CheckNewerMajorUpdateCompleted;
        
        /// <remarks/>
        public event LogOUSuccessCompletedEventHandler LogOUSuccessCompleted;
        
        /// <remarks/>
        public event GetOUInfoCompletedEventHandler GetOUInfoCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.alvedor.example/webservice/alvedor_OUAuth/OUAuth", RequestNamespace="http://www.alvedor.example/webservice/alvedor_OUAuth", ResponseNamespace="http://www.alvedor.example/webservice/alvedor_OUAuth", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool OUAuth(string Serial, string Param) {
            object[] results = this.Invoke("OUAuth", new object[] {
                        Serial,
                        Param});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void OUAuthAsync(string Serial, string Param) {
            this.OUAuthAsync(Serial, Param, null);
        }
        
        /// <remarks/>
        public void OUAuthAsync(string Serial, string Param, object userState) {
            if ((this.OUAuthOperationCompleted == null)) {
                this.OUAuthOperationCompleted = new System.Threading.SendOrPostCallback(this.OnOUAuthOperationCompleted);
            }
            this.InvokeAsync("OUAuth", new object[] {
                        Serial,
                        Param}, this.OUAuthOperationCompleted, userState);
        }
        
        private void OnOUAuthOperationCompleted(object arg) {
            if ((this.OUAuthCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.OUAuthCompleted(this, new OUAuthCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.alvedor.example/webservice/alvedor_OUAuth/CheckNewerOU", RequestNamespace="http://www.alvedor.example/webservice/alvedor_OUAuth", ResponseNamespace="http://www.alvedor.example/webservice/alvedor_OUAuth", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CheckNewerOU(string Version, Programm eProgramm, string Param) {
            object[] results = this.Invoke("CheckNewerOU", new object[] {
                        Version,
                        eProgramm,
                        Param});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void CheckNewerOUAsync(string Version, Programm eProgramm, string Param) {
            this.CheckNewerOUAsync(Version, eProgramm, Param, null);
        }
        
        /// <remarks/>
        public void CheckNewerOUAsync(string Version, Programm eProgramm, string Param, object userState) {
            if ((this.CheckNewerOUOperationCompleted == null)) {
                this.CheckNewerOUOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCheckNewerOUOperationCompleted);
            }
            this.InvokeAsync("CheckNewerOU", new object[] {
                        Version,
                        eProgramm,
                        Param}, this.CheckNewerOUOperationCompleted, userState);
        }
        
        private void OnCheckNewerOUOperationCompleted(object arg) {
            if ((this.CheckNewerOUCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CheckNewerOUCompleted(this, new CheckNewerOUCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.alvedor.example/webservice/alvedor_OUAuth/CheckNewerMajorUpdate", RequestNamespace="http://www.alvedor.example/webservice/alvedor_OUAuth", ResponseNamespace="http://www.alvedor.example/webservice/alvedor_OUAuth", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CheckNewerMajorUpdate(string Version, Programm eProgramm, string Param, ref string sNewMajorVersion, ref string sNewMajorVersionYear) {
            object[] results = this.Invoke("CheckNewerMajorUpdate", new object[] {
                        Version,
                        eProgramm,
                        Param,
                        sNewMajorVersion,
                        sNewMajorVersionYear});
            sNewMajorVersion = ((string)(results[1]));
            sNewMajorVersionYear = ((string)(results[2]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void CheckNewerMajorUpdateAsync(string Version, Programm eProgramm, string Param, string sNewMajorVersion, string sNewMajorVersionYear) {
            this.CheckNewerMajorUpdateAsync(Version, eProgramm, Param, sNewMajorVersion, sNewMajorVersionYear, null);
        }
        
        /// <remarks/>
        public void CheckNewerMajorUpdateAsync(string Version, Programm eProgramm, string Param, string sNewMajorVersion, string sNewMajorVersionYear, object userState) {
            if ((this.CheckNewerMajorUpdateOperationCompleted == null)) {
                this.CheckNewerMajorUpdateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCheckNewerMajorUpdateOperationCompleted);
            }
            this.InvokeAsync("CheckNewerMajorUpdate", new object[] {
                        Version,
                        eProgramm,
                        Param,
                        sNewMajorVersion,
                        sNewMajorVersionYear}, this.CheckNewerMajorUpdateOperationCompleted, userState);
        }
        
        private void OnCheckNewerMajorUpdateOperationCompleted(object arg) {
            if ((this.CheckNewerMajorUpdateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CheckNewerMajorUpdateCompleted(this, new CheckNewerMajorUpdateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.alvedor.example/webservice/alvedor_OUAuth/LogOUSuccess", RequestNamespace="http://www.alvedor.example/webservice/alvedor_OUAuth", ResponseNamespace="http://www.alvedor.example/webservice/alvedor_OUAuth", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool LogOUSuccess(string Serial, Programm eProgramm, string Version) {
            object[] results = this.Invoke("LogOUSuccess", new object[] {
                        Serial,
                        eProgramm,
                        Version});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void LogOUSuccessAsync(string Serial, Programm eProgramm, string Version) {
            this.LogOUSuccessAsync(Serial, eProgramm, Version, null);
        }
        
        /// <remarks/>
        public void LogOUSuccessAsync(string Serial, Programm eProgramm, string Version, object userState) {
            if ((this.LogOUSuccessOperationCompleted == null)) {
                this.LogOUSuccessOperationCompleted = new System.Threading.SendOrPostCallback(this.OnLogOUSuccessOperationCompleted);
            }
            this.InvokeAsync("LogOUSuccess", new object[] {
                        Serial,
                        eProgramm,
                        Version}, this.LogOUSuccessOperationCompleted, userState);
        }
        
        private void OnLogOUSuccessOperationCompleted(object arg) {
            if ((this.LogOUSuccessCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.LogOUSuccessCompleted(this, new LogOUSuccessCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.alvedor.example/webservice/alvedor_OUAuth/GetOUInfo", RequestNamespace="http://www.alvedor.example/webservice/alvedor_OUAuth", ResponseNamespace="http://www.alvedor.example/webservice/alvedor_OUAuth", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] GetOUInfo(string Serial, Programm eProgramm, string Version) {
            object[] results = this.Invoke("GetOUInfo", new object[] {
                        Serial,
                        eProgramm,
                        Version});
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public void GetOUInfoAsync(string Serial, Programm eProgramm, string Version) {
            this.GetOUInfoAsync(Serial, eProgramm, Version, null);
        }
        
        /// <remarks/>
        public void GetOUInfoAsync(string Serial, Programm eProgramm, string Version, object userState) {
            if ((this.GetOUInfoOperationCompleted == null)) {
                this.GetOUInfoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetOUInfoOperationCompleted);
            }
            this.InvokeAsync("GetOUInfo", new object[] {
                        Serial,
                        eProgramm,
                        Version}, this.GetOUInfoOperationCompleted, userState);
        }
        
        private void OnGetOUInfoOperationCompleted(object arg) {
            if ((this.GetOUInfoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetOUInfoCompleted(this, new GetOUInfoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        new public void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class OUAuthCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal OUAuthCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class CheckNewerOUCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal CheckNewerOUCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void GetOUInfoCompletedEventHandler(object sender, GetOUInfoCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void LogOUSuccessCompletedEventHandler(object sender, LogOUSuccessCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void OUAuthCompletedEventHandler(object sender, OUAuthCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void CheckNewerMajorUpdateCompletedEventHandler(object sender, CheckNewerMajorUpdateCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void CheckNewerOUCompletedEventHandler(object sender, CheckNewerOUCompletedEventArgs e);
    
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.alvedor.example/webservice/alvedor_OUAuth")]
    public enum Programm {
        
        bnWin,
        
        WinSoft,
    }
}
