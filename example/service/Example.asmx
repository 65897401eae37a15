<%@ WebService Language="C#" Class="Example.ExampleService" %>
