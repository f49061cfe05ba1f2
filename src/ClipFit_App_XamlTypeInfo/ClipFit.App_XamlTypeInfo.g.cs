namespace ClipFit.App.ClipFit_App_XamlTypeInfo
{
    delegate void Setter(object instance, object value);
    delegate object Getter(object instance);
    delegate object Activator();
    delegate void AddToCollection(object instance, object item);
    delegate void AddToDictionary(object instance, object key, object item);
    delegate object CreateFromStringMethod(string args);
    delegate object BoxInstanceMethod(object instance);
    delegate void StaticInitializer();
}
