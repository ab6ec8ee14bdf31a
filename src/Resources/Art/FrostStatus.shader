Blank placeholder for the Art/FrostStatus asset.
No art ships with the project; the stand-in engine loads this as a blank object.
