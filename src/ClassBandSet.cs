/*
 * Holds a named list of class bands; every stored set's band names count as known class labels.
 */
using System;
using System.Collections.Generic;

namespace SyneVan;

public class ClassBandSet {
  public Guid Id { get; set; } = Guid.NewGuid();
  public String Name { get; set; } = "";
  public List<ClassBand> Bands { get; set; } = new List<ClassBand>();
}
