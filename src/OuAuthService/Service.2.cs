using System;

namespace Alvedor.InfoCenter.OnPremisesBackend.OuAuthService
{
    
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
