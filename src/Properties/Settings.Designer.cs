namespace SamlAuthWB.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"<html>
<head>
    <style>
        body {
            font-family: system-ui, sans-serif;
            font-size: 0.9rem;
            color: #333;
            margin: 0;
            padding: 0;
            background-color: #f9f9f9;
            line-height: 1.5;
        }

        .container {
            max-width: 85vw;
            margin: 20px auto;
            padding: 20px;
            background-color: #fff;
            border-radius: 5px;
            box-shadow: -2px -2px 10px rgba(0, 0, 0, 0.1), 15px 15px 30px rgba(0, 0, 0, 0.1)
        }

        .center-text.error-text {
            display: flex;
            align-items: center;
            justify-content: center;
            color: #C00000;
        }

        button {
            background-color: transparent;
            border: none;
            color: #007BFF;
            cursor: pointer;
            margin-top: 20px;
            padding: 8px 12px;
            border-radius: 5px;
            transition: background-color 0.3s;
        }

        button:hover {
            background-color: #007BFF;
            color: #fff;
        }

        #hiddenText {
            margin-top: 20px;
            border: 1px solid #ddd;
            padding: 10px;
            border-radius: 5px;
        }
    </style>
</head>
<body>
<div class=""container"">
    <h3 class=""center-text error-text""><img src=""data:image/png;base64,{0}"" alt=""Warning Icon"">&nbsp;&nbsp;ERR_CERTIFICATE_INVALID</h3>
    <p>This server security certificate is not trusted by your computer's operating system, and your connection isn't private. Attackers might be trying to steal your information from <b>{1}</b> (for example, passwords, messages, or credit cards).</p>
    <button id=""toggleButton"" onclick=""toggleDisplay()"">Show Details</button>
    <button id=""unsafeContinueButton"" onclick=""continueUnsafe()"">Continue (unsafe)</button>
    <div id=""hiddenText"" style=""display:none"">
    {3}<br><br>{4}<br>
    </div>
</div>
<script>
    function toggleDisplay() {
        var x = document.getElementById(""hiddenText"");
        var btn = document.getElementById(""toggleButton"");
        if (x.style.display === ""none"") {
            x.style.display = ""block"";
            btn.innerHTML = ""Hide Details"";
        } else {
            x.style.display = ""none"";
            btn.innerHTML = ""Show Details"";
        }
    }

    function continueUnsafe() {
        var targetUrl = ""{2}"";
        window.location.href = targetUrl;
    }
</script>
</body>
</html>")]
        public string InvalidCertHtml {
            get {
                return ((string)(this["InvalidCertHtml"]));
            }
            set {
                this["InvalidCertHtml"] = value;
            }
        }
    }
}
