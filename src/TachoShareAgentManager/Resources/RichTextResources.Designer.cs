namespace TachoShareAgentManager.Resources {
    
    /// <summary>
    ///   Rich text (RTF) resources, such as the terms and conditions.
    /// </summary>
    public class RichTextResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal RichTextResources() {
        }
        
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("TachoShareAgentManager.Resources.RichTextResources", typeof(RichTextResources).Assembly);
                }
                return resourceMan;
            }
        }
        
        public static string TermsAndConditions {
            get {
                return ResourceManager.GetString("TermsAndConditions", TachoShareAgentManager.Localization.Strings.Culture);
            }
        }
    }
}
