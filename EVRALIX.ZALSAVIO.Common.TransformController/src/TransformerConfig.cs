/*
 * Holds one transformer's settings as XML attributes: its type name, display text, enabled flag
 * and startup flag. Setting the type name or the description re-runs EnrichData, so a resolvable
 * type fills a blank description with the type's short name.
 */
using System;
using System.Xml.Serialization;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.Common.TransformController {
    [Serializable]
    public class TransformerConfig {
        private string _transformerType;
        private string _uiDescription;
        private bool _showAtStartup;
        /// <summary>
        /// Starts true, so a new entry, or one read from XML without this attribute, counts as
        /// enabled.
        /// </summary>
        private bool _enabled = true;

        public TransformerConfig() { }

        public TransformerConfig(string transformerType, string uiDescription = null) {
            _transformerType = transformerType;
            _uiDescription = uiDescription;
            EnrichData();
        }

        /// <summary>
        /// Works only when ReflectionUtil.CreateType returns a type; then an empty or whitespace
        /// description becomes Type.Name, e.g. "Ns.FooTransform" gives "FooTransform". A
        /// description that is already set is kept.
        /// </summary>
        private void EnrichData() {
            Type type = ReflectionUtil.CreateType( _transformerType, false );
            if( type != null ) {
                if( string.IsNullOrWhiteSpace( _uiDescription ) ) {
                    _uiDescription = type.Name;
                }
            }
        }

        [XmlAttribute]
        public string TransformerType {
            get { return _transformerType; }
            set {
                _transformerType = value;
                EnrichData();
            }
        }

        [XmlAttribute]
        public string UiDescription {
            get { return _uiDescription; }
            // Setting this to empty while the type resolves puts the type name straight back.
            set {
                _uiDescription = value;
                EnrichData();
            }
        }

        [XmlAttribute]
        public bool Enabled {
            get { return _enabled; }
            set { _enabled = value; }
        }

        [XmlAttribute]
        public bool ShowAtStartup {
            get { return _showAtStartup; }
            set { _showAtStartup = value; }
        }
    }
}
