// The host's part: loads the post, runs it on a machine parameter file and a toolpath file, prints the blocks.
using System;
using System.IO;
using ZalsaNia.Cam.NC.PostProcessors.Bases.Fanuc.Brother;

if (args.Length != 2)
{
  Console.Error.WriteLine("usage: MACHINE.ini TOOLPATH.txt");
  return 1;
}
using var machine = File.OpenText(args[0]);
using var toolpath = File.OpenText(args[1]);
new PostProcessorBaseFanucBrotherM140().Generate(machine, toolpath, Console.Out);
return 0;
