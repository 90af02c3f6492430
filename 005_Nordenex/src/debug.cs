/*
 * Static write, error, warn and info methods whose bodies are empty, so every call returns without
 * recording anything.
 */
using Nordenex;
using Nordenex.Security;

static public class debug
{
      static public void write(string msg) {
      }           
      static public void write(string cat, string msg) {
      }           
      static public void error(string msg) {
      }           
      static public void warn(string msg) {
      }           
      static public void info(string msg) {
      }           
}      
