/*
 * Base class that lets a type T deriving from it, as Arrondi does, turn itself into XML text and
 * back through XmlSerializer: ToXml writes the current instance, and the static loaders build a
 * new T from a string or a UTF-8 file.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace TemplateObjet
{
    /// <summary>
    /// Objet enregistré en XML (paramètres des tâches, détails conservés en base).
    /// </summary>
    public class SerializableXml<T> where T : class, new()
    {
        public string ToXml()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringWriter w = new StringWriter())
            {
                serializer.Serialize(w, this);
                return w.ToString();
            }
        }

        public static T LoadFromXML(string Xml)
        {
            // Null or empty text gives null, not an exception; whitespace-only text still reaches
            // the deserializer.
            if (string.IsNullOrEmpty(Xml))
                return null;
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader r = new StringReader(Xml))
                return (T)serializer.Deserialize(r);
        }

        public static T LoadFromFile(string Fichier)
        {
            return LoadFromXML(File.ReadAllText(Fichier, Encoding.UTF8));
        }
    }
}
